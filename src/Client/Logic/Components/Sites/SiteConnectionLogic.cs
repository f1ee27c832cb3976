using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using SiteStatuses = Shared.Client.Logic.Components.Sites.Types.Sites;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// A session's connection to its entitled sites: deploys the sites of the entitlement tokens on the VPN driver (again
/// when the tokens change), keeps one gateway logic per site and gateway, processes them each pass and tells them which
/// sites are unreachable. Deploying runs in the background, one deployment at a time, because the driver blocks until
/// a site is connected.
/// </summary>
public class SiteConnectionLogic : ISessionSites
{
    private const string DebugName = "Site connections";

    private readonly IVpnDriver _driver;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    private readonly ClientAppSource _clientAppSource;
    private readonly Dictionary<(string site, string gateway), IGatewayLogic> _gatewayLogics = new();
    private Task _deployment = Task.CompletedTask;
    private bool _deployed;
    private bool _redeploy;
    private List<string> _reportedUnreachableSites = new();

    public SiteConnectionLogic(IVpnDriver driver, SiteStatusMonitor siteStatusMonitor, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, IGatewayLogicFactory gatewayLogicFactory, ClientAppSource clientAppSource)
    {
        _driver = driver;
        SiteStatusMonitor = siteStatusMonitor;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _gatewayLogicFactory = gatewayLogicFactory;
        _clientAppSource = clientAppSource;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        SiteStatusMonitor.OnSitesChanged += ForwardSitesChanged;
    }

    public event Action<Dictionary<string, SiteStatus>> OnSitesChanged;

    public SiteStatusMonitor SiteStatusMonitor { get; }

    /// <summary>
    /// One pass while signed in and not suspended: deploys the sites when they are not (first pass, after an undeploy)
    /// or when the entitlement tokens changed, tells the gateways which sites are unreachable and processes them.
    /// True while the sites are deployed and at least one of them is up.
    /// </summary>
    public Task<bool> ProcessAsync(Time currentTime)
    {
        if (!_deployed)
        {
            _deployed = true;
            _redeploy = true;
        }

        if (_redeploy && _deployment.IsCompleted)
        {
            _redeploy = false;
            StartDeployment();
        }

        var unreachableSites = SiteStatusMonitor.UnreachableSites;
        if (!unreachableSites.SequenceEqual(_reportedUnreachableSites))
        {
            _reportedUnreachableSites = unreachableSites;
            foreach (var logic in _gatewayLogics.Values)
            {
                logic.NotifySitesUnreachableUpdated(unreachableSites);
            }
        }

        foreach (var logic in _gatewayLogics.Values.ToList())
        {
            logic.Process(currentTime);
        }

        var up = _deployment.IsCompleted && SiteStatusMonitor.Sites.Statuses.Values.Any(status => status.SiteState == SiteState.Connected);
        return Task.FromResult(up);
    }

    /// <summary>
    /// Drops the gateway logics and undeploys the driver, which closes every tunnel (logout, suspend). The next pass
    /// deploys again.
    /// </summary>
    public Task UndeployAsync()
    {
        _deployed = false;
        _redeploy = false;
        DisposeGatewayLogics(_gatewayLogics.Keys.ToList());
        _reportedUnreachableSites = new();
        _driver.UnDeploy();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        SiteStatusMonitor.OnSitesChanged -= ForwardSitesChanged;
        DisposeGatewayLogics(_gatewayLogics.Keys.ToList());
    }

    private void ForwardSitesChanged(SiteStatuses sites) => OnSitesChanged?.Invoke(sites.Statuses);

    private Task HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        if (_deployed)
        {
            _redeploy = true;
        }

        return Task.CompletedTask;
    }

    private void StartDeployment()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>();
        var authentication = _tokenProvider.AuthenticationData;
        var siteConfig = SiteConfig.Create(tokens, _certificateProvider.GetSpa, authentication?.DnsServers, authentication?.DnsSearchDomains,
            _certificateProvider.VpnCertificate, _certificateProvider.CaCertificate);
        UpdateGatewayLogics(tokens);

        if (!_driver.Connected)
        {
            _driver.Connect();
        }

        Log.Info($"[{DebugName}] Deploying {siteConfig}");
        _deployment = Task.Run(() =>
        {
            try
            {
                _driver.SynchronizeSiteConfig(siteConfig);
            }
            catch (Exception e)
            {
                Log.Error($"[{DebugName}] Deployment failed: {e.Message}");
            }
        });
    }

    /// <summary>
    /// One gateway logic per entitled site and gateway: new ones are made, those no longer entitled dropped.
    /// </summary>
    private void UpdateGatewayLogics(List<EntitlementToken> tokens)
    {
        var entitled = tokens
            .SelectMany(token => token.SiteInfo.Gateways.Select(gateway => (site: token.SiteInfo.Name, gateway: gateway.Name)))
            .ToHashSet();
        DisposeGatewayLogics(_gatewayLogics.Keys.Where(key => !entitled.Contains(key)).ToList());
        foreach (var key in entitled.Where(key => !_gatewayLogics.ContainsKey(key)))
        {
            var logic = _gatewayLogicFactory.CreateGatewayLogic(key.site, key.gateway, $"{key.site}/{key.gateway}", _clientAppSource);
            if (logic != null)
            {
                _gatewayLogics[key] = logic;
            }
        }
    }

    private void DisposeGatewayLogics(List<(string site, string gateway)> keys)
    {
        foreach (var key in keys)
        {
            _gatewayLogics[key].Dispose();
            _gatewayLogics.Remove(key);
        }
    }
}
