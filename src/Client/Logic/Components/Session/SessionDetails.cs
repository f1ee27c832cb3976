using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about a session besides its actions: the session error (controller
/// unreachable, certificate refused, logout reason) and whether the portal banner was shown.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }

    public ErrorMessage ErrorMessage { get; set; }
}
