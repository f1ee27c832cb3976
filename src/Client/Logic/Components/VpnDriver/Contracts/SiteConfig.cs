using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// What the session hands the VPN driver: the entitled sites, the DNS settings of the sign-in, the VPN client
/// certificate (base64 PKCS#12 with its key) and the CA the gateways must chain to. Equal by value, so the driver
/// skips a configuration it already holds.
/// </summary>
public class SiteConfig(
    List<Site> sites,
    List<string> dnsServers,
    List<string> searchDomains,
    string clientCertificateP12,
    string caCert,
    string proxyAutoConfigUrl = null,
    bool proxyAutoConfigUrlPersist = false) : IEquatable<SiteConfig>
{
    /// <summary>
    /// SPA mode used when a site has an SPA key.
    /// </summary>
    public const string SpaModeTcp = "tcp";

    public List<Site> Sites { get; } = sites ?? new();

    public List<string> DnsServers { get; } = dnsServers ?? new();

    public List<string> SearchDomains { get; } = searchDomains ?? new();

    public string ClientCertificateP12 { get; } = clientCertificateP12;

    public string CaCert { get; } = caCert;

    public string ProxyAutoConfigUrl { get; } = proxyAutoConfigUrl;

    public bool ProxyAutoConfigUrlPersist { get; } = proxyAutoConfigUrlPersist;

    /// <summary>
    /// Builds the configuration from the entitlement tokens (one site each, through SiteParser; the SPA settings from
    /// getSpa, e.g. CertificateProvider.GetSpa) and the DNS servers and search domains of the authentication data.
    /// </summary>
    public static SiteConfig Create(IEnumerable<EntitlementToken> entitlementTokens, Func<EntitlementToken, SpaConfig> getSpa,
        IEnumerable<string> dnsServers, IEnumerable<string> searchDomains, string clientCertificateP12, string caCert)
    {
        var sites = (entitlementTokens ?? Enumerable.Empty<EntitlementToken>())
            .Select(token => SiteParser.CreateSite(token, ToSpaWithMode(getSpa?.Invoke(token))))
            .ToList();
        return new SiteConfig(sites, dnsServers?.ToList(), searchDomains?.ToList(), clientCertificateP12, caCert);
    }

    private static SpaConfigWithMode ToSpaWithMode(SpaConfig spa)
    {
        if (string.IsNullOrEmpty(spa?.Key))
        {
            return null;
        }

        return new SpaConfigWithMode { Mode = SpaModeTcp, Name = spa.Name, Key = spa.Key };
    }

    public bool Equals(SiteConfig other) =>
        other is not null && ClientCertificateP12 == other.ClientCertificateP12 && CaCert == other.CaCert &&
        SiteConfigToDeploy.ConvertToVpnDeployment(this).Equals(SiteConfigToDeploy.ConvertToVpnDeployment(other));

    public override bool Equals(object obj) => Equals(obj as SiteConfig);

    public override int GetHashCode() => HashCode.Combine(Sites.Count, ClientCertificateP12, CaCert);

    public static bool operator ==(SiteConfig left, SiteConfig right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(SiteConfig left, SiteConfig right) => !(left == right);

    /// <summary>
    /// Names only: the certificate and its key stay out of logs.
    /// </summary>
    public override string ToString() =>
        $"Sites: [{string.Join(", ", Sites.Select(site => site.Name))}], DNS servers: [{string.Join(", ", DnsServers)}], " +
        $"search domains: [{string.Join(", ", SearchDomains)}], PAC URL: '{ProxyAutoConfigUrl}'";
}
