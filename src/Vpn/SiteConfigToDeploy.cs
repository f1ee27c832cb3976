/*
 * Converts the session's sites into the value-compared deployment types. Gateway host and port are
 * split out of one address string, and routes are brought to address/prefix form. Empty allocated
 * addresses become null and absent lists become empty, so an empty and a missing value give equal
 * sites. ConvertToSiteStatus builds a one-entry map, keyed by site name, from one tunnel event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using GatewayEntry = Shared.Client.Logic.Components.Gateway.Types.Gateway;

namespace Shared.Vpn;

/// <summary>
/// Turns the session's site configuration into the proxy device's deployment, and tunnel events into site statuses.
/// </summary>
public static class SiteConfigToDeploy
{
    public const int DefaultGatewayPort = 443;

    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        // The lists are copied with ToList, so later changes to siteConfig do not reach the
        // deployment.
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(ConvertToVpnSite).ToList(),
            DnsServers = siteConfig.DnsServers.ToList(),
            SearchDomains = siteConfig.SearchDomains.ToList(),
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigUrlPersist
        };
    }

    public static VpnSite ConvertToVpnSite(Site site)
    {
        return new VpnSite
        {
            Name = site.Name,
            Ip4 = string.IsNullOrEmpty(site.AllocatedIpv4) ? null : site.AllocatedIpv4,
            Ip6 = string.IsNullOrEmpty(site.AllocatedIpv6) ? null : site.AllocatedIpv6,
            Routes = (site.Routes ?? new()).Select(NormalizeRoute).ToList(),
            ExcludedRoutes = (site.ExcludedRoutes ?? new()).Select(NormalizeRoute).ToList(),
            Gateways = (site.Gateways ?? new()).Select(ConvertToVpnGateway).ToList(),
            SpaConfigWithMode = site.SpaConfigWithMode,
            EntitlementBasedRouting = site.EntitlementBasedRouting
        };
    }

    /// <summary>
    /// The gateway address is "host", "host:port", "a.b.c.d:port" or "[v6]:port"; the port defaults to 443.
    /// </summary>
    public static VpnGateway ConvertToVpnGateway(GatewayEntry gateway)
    {
        // A null address is treated as empty, giving host "" and port 443.
        var (host, port) = SplitHostPort(gateway.Address ?? "");
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = host,
            Port = port,
            Protocol = string.IsNullOrEmpty(gateway.Protocol) ? "tls" : gateway.Protocol,
            Weight = gateway.Weight
        };
    }

    /// <summary>
    /// One status, keyed by the site name. Down is "disconnected" with no gateway, Connected "connected", Up "up".
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        // A site that is down carries no gateway id, host or IP. Any status other than Up or
        // Connected, including Down, maps to Disconnected.
        var down = status == VpnSiteStatus.Down;
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                GatewayId = down ? null : gatewayId,
                Host = down ? null : gatewayHost,
                Ip = down ? null : gatewayIp,
                Status = status switch
                {
                    VpnSiteStatus.Up => SiteStatus.Up,
                    VpnSiteStatus.Connected => SiteStatus.Connected,
                    _ => SiteStatus.Disconnected
                },
                VpnErrorCode = vpnErrorCode
            }
        };
    }

    private static (string host, int port) SplitHostPort(string address)
    {
        // Bracketed IPv6. For "[fe80::1]:8443", ']' is at 8, the host is "fe80::1", and ':' at 9
        // lets "8443" parse. "[fe80::1]" has nothing after ']' and gets 443. Without ']' the
        // brackets are trimmed and the port is 443.
        if (address.StartsWith('['))
        {
            var end = address.IndexOf(']');
            var v6 = end > 0 ? address[1..end] : address.Trim('[', ']');
            return (v6, end > 0 && end + 1 < address.Length && address[end + 1] == ':' && int.TryParse(address[(end + 2)..], out var p6) ? p6 : DefaultGatewayPort);
        }

        // For "gw.example.com:8443" the first and last colons coincide, so the result is
        // ("gw.example.com", 8443). "fe80::1" has two colons and stays whole with 443, and so does
        // "host:abc" because its port does not parse.
        var colon = address.LastIndexOf(':');
        // A bare IPv6 address has several colons and no port.
        if (colon > 0 && address.IndexOf(':') == colon && int.TryParse(address[(colon + 1)..], out var port))
        {
            return (address[..colon], port);
        }

        return (address, DefaultGatewayPort);
    }

    private static string NormalizeRoute(string route)
    {
        if (route.Contains('/'))
        {
            return route;
        }

        return IPAddress.TryParse(route, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? route + "/128"
            : route + "/32";
    }
}
