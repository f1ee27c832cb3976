/*
 * Converts an entitlement token into a Site. It takes the name and routes from the site info and
 * the allocated IPv4 and IPv6 addresses from the token info. It maps each gateway and connection
 * broker into its own client type and passes the SPA configuration through unchanged.
 */
using System;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Session.State.Core;
using Shared.Client.Logic.Session.State.Core.Actions;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var name = entitlementToken.SiteInfo.Name;
        // A null Routes or ExcludedRoutes becomes an empty list. Gateways and ConnectionBrokers
        // get no such default and must be non-null.
        var routes = entitlementToken.SiteInfo.Routes ?? new();
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new();
        var allocatedIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var allocatedIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
        // The VPN protocol is passed as its enum name in lower case, along with each gateway's
        // weight.
        var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();
        return new Site(name, allocatedIpv4, allocatedIpv6, gateways, connectionBrokers, entitlementToken.SiteInfo.EntitlementBasedRouting, routes,
            excludedRoutes, spaConfigWithMode);
    }
}
