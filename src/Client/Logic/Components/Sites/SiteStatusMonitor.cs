using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using SiteStatuses = Shared.Client.Logic.Components.Sites.Types.Sites;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps a copy of the site statuses the VPN driver reports (for the UI state; none once undeployed) and tells which deployed sites are
/// unreachable (their tunnel is down), for the gateways.
/// </summary>
public class SiteStatusMonitor : IDisposable
{
    private readonly IVpnDriver _driver;
    private readonly object _lock = new();
    private SiteStatuses _sites = new();

    public SiteStatusMonitor(IVpnDriver driver)
    {
        _driver = driver;
        _driver.OnSiteStatusChanged += HandleSiteStatusChanged;
        _driver.OnConnectionChanged += HandleConnectionChanged;
    }

    /// <summary>
    /// Raised with a copy of the statuses after each change.
    /// </summary>
    public event Action<SiteStatuses> OnSitesChanged;

    public SiteStatuses Sites
    {
        get
        {
            lock (_lock)
            {
                return _sites.Copy();
            }
        }
    }

    public List<string> UnreachableSites
    {
        get
        {
            lock (_lock)
            {
                return _sites.Statuses.Where(s => s.Value.SiteState == SiteState.Disconnected).Select(s => s.Key).OrderBy(s => s).ToList();
            }
        }
    }

    public void Dispose()
    {
        _driver.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _driver.OnConnectionChanged -= HandleConnectionChanged;
    }

    /// <summary>
    /// An undeployed driver has no sites.
    /// </summary>
    private void HandleConnectionChanged(bool connected)
    {
        if (!connected)
        {
            HandleSiteStatusChanged(new SiteStatuses(), null, null);
        }
    }

    /// <summary>
    /// The statuses a driver reports while undeploying (every site down) are not kept.
    /// </summary>
    private void HandleSiteStatusChanged(SiteStatuses sites, string ip4, string ip6)
    {
        var copy = _driver.Connected ? sites.Copy() : new SiteStatuses();
        lock (_lock)
        {
            _sites = copy;
        }

        OnSitesChanged?.Invoke(copy.Copy());
    }
}
