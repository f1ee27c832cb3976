using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The VPN driver: connected once, then given the site configuration to deploy, and undeployed on logout and suspend.
/// </summary>
public interface IVpnDriver : IDisposable
{
    event ErrorDelegate OnError;

    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ConnectionChangedDelegate OnConnectionChanged;

    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    bool Connected { get; }

    bool OutOfSync { get; }

    string DriverName { get; }

    void Connect();

    void Close();

    void UnDeploy();

    /// <summary>
    /// Deploys the configuration unless the driver already holds an equal one. Blocks until one site is connected, so
    /// callers run it off the processing loop.
    /// </summary>
    void SynchronizeSiteConfig(SiteConfig siteConfig);

    void SetLogLevel(LogLevel logLevel);

    void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
}
