// Stand-in controller: its settings (address, token lifetimes, identity providers, users, sites).
namespace Servers.Settings;

public class ControllerSettings
{
    /// <summary>
    /// The host written in the profile URLs (the server listens on loopback).
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>
    /// 0 picks a free port.
    /// </summary>
    public int Port { get; set; } = 8443;

    /// <summary>
    /// Plain HTTP loopback port of the SAML and OIDC sign-in pages; 0 picks a free port.
    /// </summary>
    public int IdpPort { get; set; }

    public string ProfileName { get; set; } = "Stand-in controller";

    public GroupingSettings Grouping { get; set; }

    public int ClaimsTokenLifetimeSeconds { get; set; } = 120;

    public int EntitlementTokenLifetimeSeconds { get; set; } = 600;

    public int VpnCertificateLifetimeDays { get; set; } = 30;

    public string MessageOfTheDay { get; set; }

    /// <summary>
    /// How long a push approval takes (the stand-in approves every push by itself).
    /// </summary>
    public int PushApprovalSeconds { get; set; } = 2;

    /// <summary>
    /// Identity providers whose profile URLs are pushed to the clients as their profile configuration.
    /// </summary>
    public List<string> PushedProfiles { get; set; }

    public string TrustedNetworkCheckDnsSuffix { get; set; }

    public List<IdentityProviderSettings> IdentityProviders { get; set; } = new();

    public List<UserSettings> Users { get; set; } = new();

    public List<SiteSettings> Sites { get; set; } = new();

    /// <summary>
    /// Folder of device scripts served by /device-scripts/download (optional).
    /// </summary>
    public string ScriptsFolder { get; set; }
}
