using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// The proxy VPN driver implementation of IVpnDriver.
/// </summary>
public class ProxyVpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
{
    private readonly ProxyVpnDevice _proxyVpnDevice;

    private bool _connected;

    private SiteConfig _siteConfig;

    /// <summary>
    /// The event to be triggered when there is an error sent from the driver.
    /// </summary>
    public event ErrorDelegate OnError;

    /// <summary>
    /// The event to be triggered when site status changes.
    /// </summary>
    public event SiteStatusChangedDelegate OnSiteStatusChanged;

    /// <summary>
    /// The event to be triggered when driver receives control channel message.
    /// </summary>
    public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    /// <summary>
    /// The event to be triggered when driver receives control channel error.
    /// </summary>
    public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    /// <summary>
    /// The event to be triggered when connection state changes.
    /// </summary>
    public event ConnectionChangedDelegate OnConnectionChanged;

    /// <summary>
    /// The event to be triggered when driver's network status event changes.
    /// </summary>
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    /// <summary>
    /// Get the out of sync status for the driver's configuration.
    /// </summary>
    public bool OutOfSync { get; private set; }

    /// <summary>
    /// Get/Set the connection state for the driver.
    /// </summary>
    public bool Connected
    {
        // Every assignment raises OnConnectionChanged, even when the value does not change.
        // UnDeploy therefore reports false again if the driver is already disconnected.
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
        get => _connected;
    }

    /// <summary>
    /// Get the VPN driver name. 
    /// </summary>
    public string DriverName => "SDP_PROXY Driver";

    /// <summary>
    /// Creates the driver with a local proxy device.
    /// </summary>
    /// <param name="proxyAutoConfig">The proxy auto configuration</param>
    public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
    {
        _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig,"localhost",3128,3198,10);
        _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    /// <summary>
    /// Connects the proxy device and marks the driver as connected.
    /// </summary>
    public void Connect()
    {
        _proxyVpnDevice.Connect();
        // OutOfSync is set before Connected, so OnConnectionChanged handlers already see the
        // driver as needing a config. It stays true until a config is deployed.
        OutOfSync = true;
        Connected = true;

    }

    /// <summary>
    /// Disposes the driver.
    /// </summary>
    public void Dispose()
    {
        Log.Info($"Disposing {nameof(ProxyVpnDriver)}");
        // Dispose and Close both end in UnDeploy, so disposing also raises
        // OnConnectionChanged(false).
        Close();
    }

    /// <summary>
    /// Closes the driver.
    /// </summary>
    public void Close()
    {
        UnDeploy();
    }

    /// <summary>
    /// Un deploys the current driver.
    /// </summary>
    public void UnDeploy()
    {        
        Connected = false;
        OutOfSync = false;
        // Clearing the held config lets the same config deploy again after the next Connect,
        // because the equality check would otherwise skip it.
        _siteConfig = null;
        
        _proxyVpnDevice.Logout(true);
    }

    /// <summary>
    /// Synchronize the current configuration with the driver.
    /// </summary>
    /// <param name="siteConfig"></param>
    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // Returns early while disconnected or when the config equals the one already held, so a
        // repeated sync does not redeploy. A config received before Connect is dropped and must be
        // sent again afterwards.
        if (!Connected || _siteConfig == siteConfig) { return; }

        _siteConfig = siteConfig;
        
        Log.Debug($"Site Config received to deploy '{siteConfig}'");
        
        string deploying = Serializer.ToJson(SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig));
        Log.Debug("Deploying '" + deploying + "'.");

        try
        {
            _proxyVpnDevice.Deploy(deploying, _siteConfig.ClientCertificateP12, _siteConfig.CaCert);
        }
        catch
        {
            // A config that failed to deploy is not held, so synchronizing it again deploys it.
            _siteConfig = null;
            throw;
        }
        
        // OutOfSync is cleared only after Deploy returns.
        OutOfSync = false;
    }

    /// <summary>
    /// Set the logging level for the driver.
    /// </summary>
    /// <param name="logLevel"></param>
    public void SetLogLevel(LogLevel logLevel)
    {
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
    {
        
    }

    /// <summary>
    /// The event triggered when site status changes.
    /// </summary>
    /// <param name="sites">the sites</param>
    /// <param name="ip4">Local IPv4</param>
    /// <param name="ip6">Local IPv6</param>
    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        Log.Debug($"Notifying sites status change. {sites.Statuses?.ToArrayString()}");
        
        // Subscribers receive the full status before any disconnected site is reported as a
        // control-channel error.
        OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        // With no statuses, the status event still fires but no errors are raised.
        if (sites.Statuses == null) return;

        foreach (var sitesStatus in sites.Statuses)
        {
            if (sitesStatus.Value.SiteState == SiteState.Disconnected)
            {
                // Each disconnected site raises one error, keyed by its site id.
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }

    }

    /// <summary>
    /// The event triggered when control channel message is received.
    /// </summary>
    /// <param name="siteId">Site id</param>
    /// <param name="message">Control Channel message</param>
    private void NotifyOnControlChannelMessageReceived(string siteId, object message)
    {
        OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    /// <summary>
    /// The event triggered when control channel error is received
    /// </summary>
    /// <param name="siteId">The site id</param>
    private void NotifyOnControlChannelErrorReceived(string siteId)
    {
        OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
    {
        _proxyVpnDevice.SendToServer(contract);
    }
}
