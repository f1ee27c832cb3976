// Stand-in controller: a site it hands out entitlement tokens for.
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Servers.Settings;

public class SiteSettings
{
    public string Name { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<string> DnsServers { get; set; } = new();

    public List<string> DnsSearchDomains { get; set; } = new();

    /// <summary>
    /// Users entitled to the site; empty: everyone.
    /// </summary>
    public List<string> Users { get; set; } = new();

    public List<AppShortcut> Apps { get; set; }
}
