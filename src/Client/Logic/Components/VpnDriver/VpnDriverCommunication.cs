/*
 * A text channel to one gateway of a site, whose state the creating factory drives. Update opens
 * it when the site is connected through this gateway (or the status names no gateway), and any
 * other status once open closes it, as Close does at once. Send hands text to the factory only
 * while open and closes the channel when that send fails; Dispose closes it and removes it from
 * the factory.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// One channel of <see cref="VpnDriverCommunicationFactory"/> to a site's gateway.
/// </summary>
internal class VpnDriverCommunication(VpnDriverCommunicationFactory factory, string siteId, string gatewayName) : ITextMessageCommunication
{
    private readonly object _lock = new();
    /// <summary>
    /// _closed is never reset, so a closed channel stays closed even when the site comes up again.
    /// </summary>
    private bool _open;
    private bool _closed;

    public string SiteId { get; } = siteId;

    public string GatewayName { get; } = gatewayName;

    public bool IsOpen
    {
        get
        {
            lock (_lock)
            {
                return _open && !_closed;
            }
        }
    }

    public bool IsClosed
    {
        get
        {
            lock (_lock)
            {
                return _closed;
            }
        }
    }

    public event Action<string> OnMessageReceived;

    public bool Send(string message)
    {
        if (!IsOpen)
        {
            return false;
        }

        if (factory.Send(SiteId, message))
        {
            return true;
        }

        Close();
        return false;
    }

    /// <summary>
    /// Opens when the site is up through this gateway; once open, any other status closes it.
    /// </summary>
    internal void Update(SiteStatus status)
    {
        lock (_lock)
        {
            var up = status is { SiteState: SiteState.Connected } && (status.GatewayId == null || status.GatewayId == GatewayName);
            if (up)
            {
                _open = true;
            }
            else if (_open)
            {
                _closed = true;
            }
        }
    }

    internal void Receive(string message)
    {
        OnMessageReceived?.Invoke(message);
    }

    internal void Close()
    {
        lock (_lock)
        {
            _closed = true;
        }
    }

    public void Dispose()
    {
        Close();
        factory.Remove(this);
    }
}
