using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The control channel to the gateways carried by the driver: messages out by site, messages and errors in by site,
/// and the site statuses that tell whether a site's tunnel is up.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
