using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Vpn;

/// <summary>
/// What the proxy device deploys: the sites with their gateways and routes, and the DNS settings. Equal by value, so
/// a deployment that did not change is not deployed again.
/// </summary>
public class VpnDeployment : IEquatable<VpnDeployment>
{
    public List<VpnSite> Sites { get; set; } = new();

    public List<string> DnsServers { get; set; } = new();

    public List<string> SearchDomains { get; set; } = new();

    public string ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigUrlPersist { get; set; }

    public bool Equals(VpnDeployment other) =>
        other is not null && ProxyAutoConfigUrl == other.ProxyAutoConfigUrl &&
        ProxyAutoConfigUrlPersist == other.ProxyAutoConfigUrlPersist && SameList(Sites, other.Sites) &&
        SameList(DnsServers, other.DnsServers) && SameList(SearchDomains, other.SearchDomains);

    public override bool Equals(object obj) => Equals(obj as VpnDeployment);

    public override int GetHashCode() => HashCode.Combine(Sites?.Count, DnsServers?.Count, SearchDomains?.Count, ProxyAutoConfigUrl);

    /// <summary>
    /// Null and empty lists are the same; otherwise element by element, in order.
    /// </summary>
    internal static bool SameList<T>(List<T> a, List<T> b) =>
        (a == null || a.Count == 0) && (b == null || b.Count == 0) || a != null && b != null && a.SequenceEqual(b);
}
