/*
 * Fans the driver's control channel out into per-gateway text channels and keeps their state in
 * step with the driver's events. The constructor subscribes to three driver events; Dispose
 * unsubscribes and closes every channel. A status change replaces a snapshot of statuses keyed by
 * site id and updates each channel; incoming messages go as text to the site's open channels, and
 * a site error closes them. One lock on the channel list guards both the list and the snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Text message channels over the driver's control channel. A channel to a site's gateway opens when the site's tunnel
/// is up through that gateway, and closes when the tunnel goes down, the driver reports an error for the site, or a
/// message cannot be sent.
/// </summary>
public class VpnDriverCommunicationFactory : ITextMessageCommunicationFactory, IDisposable
{
    private readonly IVpnDriverControlChannelCommunication _driver;
    private readonly List<VpnDriverCommunication> _channels = new();
    private readonly Dictionary<string, SiteStatus> _statuses = new();

    public VpnDriverCommunicationFactory(IVpnDriverControlChannelCommunication driver)
    {
        _driver = driver;
        _driver.OnSiteStatusChanged += HandleSiteStatusChanged;
        _driver.OnControlChannelMessageReceived += HandleMessageReceived;
        _driver.OnControlChannelErrorReceived += HandleErrorReceived;
    }

    public ITextMessageCommunication CreateCommunication(string siteId, string gatewayName)
    {
        var channel = new VpnDriverCommunication(this, siteId, gatewayName);
        lock (_channels)
        {
            _channels.Add(channel);
            // Done under the same lock as status changes, so a status arriving between adding and
            // updating the channel cannot be missed.
            channel.Update(_statuses.GetValueOrDefault(siteId));
        }

        return channel;
    }

    public void Dispose()
    {
        _driver.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _driver.OnControlChannelMessageReceived -= HandleMessageReceived;
        _driver.OnControlChannelErrorReceived -= HandleErrorReceived;
        foreach (var channel in Channels())
        {
            channel.Close();
        }
    }

    internal bool Send(string siteId, string message)
    {
        try
        {
            _driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract
            {
                SiteId = siteId,
                Message = JsonNode.Parse(message)
            });
            return true;
        }
        catch (Exception e)
        {
            // The device throws while the site is not (or no longer) registered.
            Log.Warn($"Could not send a control channel message to site '{siteId}': {e.Message}");
            return false;
        }
    }

    internal void Remove(VpnDriverCommunication channel)
    {
        lock (_channels)
        {
            _channels.Remove(channel);
        }
    }

    private List<VpnDriverCommunication> Channels()
    {
        lock (_channels)
        {
            return _channels.ToList();
        }
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        lock (_channels)
        {
            // Cleared first: a site absent from the new list gets a null status, which closes an
            // open channel to it.
            _statuses.Clear();
            foreach (var (siteId, status) in sites.Statuses)
            {
                _statuses[siteId] = status.Copy();
            }

            foreach (var channel in _channels)
            {
                channel.Update(_statuses.GetValueOrDefault(channel.SiteId));
            }
        }
    }

    private void HandleMessageReceived(string siteId, object message)
    {
        // A string passes as is, a JsonNode is serialized, anything else goes through ToJson; a
        // null message gives null and is dropped.
        var text = message switch
        {
            string s => s,
            JsonNode node => node.ToJsonString(),
            _ => message?.ToJson()
        };
        if (text == null)
        {
            return;
        }

        // Iterates a copy taken under the lock, so channel handlers run without holding it.
        foreach (var channel in Channels().Where(c => c.SiteId == siteId && c.IsOpen))
        {
            channel.Receive(text);
        }
    }

    private void HandleErrorReceived(string siteId)
    {
        foreach (var channel in Channels().Where(c => c.SiteId == siteId && c.IsOpen))
        {
            Log.Debug($"Control channel error for site '{siteId}': closing the channel to '{channel.GatewayName}'.");
            channel.Close();
        }
    }
}
