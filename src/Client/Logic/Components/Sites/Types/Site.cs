/*
 * Holds one site's settings as get-only properties, each set once from the primary constructor
 * parameter of the same name. The lists are stored as the references passed in, not copied, so a
 * later change to one of those lists by the caller shows through these properties.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One entitled site as parsed from its entitlement token.
/// </summary>
public class Site(string name, string allocatedIpv4, string allocatedIpv6, List<Gateway.Types.Gateway> gateways, List<ConnectionBroker> connectionBrokers,
    bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
{
    public string Name { get; } = name;
    public string AllocatedIpv4 { get; } = allocatedIpv4;
    public string AllocatedIpv6 { get; } = allocatedIpv6;
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
    public List<ConnectionBroker> ConnectionBrokers { get; } = connectionBrokers;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public SpaConfigWithMode SpaConfigWithMode { get; } = spaConfigWithMode;
}
