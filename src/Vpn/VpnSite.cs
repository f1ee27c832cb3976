/*
 * Holds one site as deployed. Value equality lets a changed site be told apart from an unchanged
 * one. Lists are compared through VpnDeployment.SameList, so a null and an empty route list count
 * as equal. Gateways in the list compare only their configured fields, not their health state.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// One site of a deployment. Equal when every configured field is equal (lists element by element).
/// </summary>
public class VpnSite : IEquatable<VpnSite>
{
    public string Name { get; set; }

    public string Ip4 { get; set; }

    public string Ip6 { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<string> ExcludedRoutes { get; set; } = new();

    public List<VpnGateway> Gateways { get; set; } = new();

    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    public bool EntitlementBasedRouting { get; set; }

    public bool Equals(VpnSite other) =>
        other is not null && Name == other.Name && Ip4 == other.Ip4 && Ip6 == other.Ip6 &&
        EntitlementBasedRouting == other.EntitlementBasedRouting && SameSpa(SpaConfigWithMode, other.SpaConfigWithMode) &&
        VpnDeployment.SameList(Routes, other.Routes) && VpnDeployment.SameList(ExcludedRoutes, other.ExcludedRoutes) &&
        VpnDeployment.SameList(Gateways, other.Gateways);

    public override bool Equals(object obj) => Equals(obj as VpnSite);

    public override int GetHashCode() => HashCode.Combine(Name, Ip4, Ip6, Routes?.Count, Gateways?.Count);

    /// <summary>
    /// Two SPA configs match when both are null, or when Mode, Name and Key are all equal. One null
    /// and one set never match.
    /// </summary>
    private static bool SameSpa(SpaConfigWithMode a, SpaConfigWithMode b) =>
        a == null || b == null ? a == b : a.Mode == b.Mode && a.Name == b.Name && a.Key == b.Key;
}
