namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The state of a control channel: Connecting until the site's tunnel is up, Connected while it is, and
/// Disconnected once it went down (a new channel is needed then).
/// </summary>
public enum Connection
{
    Connected,
    Disconnected,
    Connecting
}
