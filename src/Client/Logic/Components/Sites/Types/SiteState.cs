namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The state of a site's tunnel: Connecting once TLS is open, Connected once the gateway said READY.
/// </summary>
public enum SiteState
{
    Disconnected,
    Connecting,
    Connected
}
