using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about a session besides its actions: the session error (controller
/// unreachable, certificate refused, logout reason), whether the portal banner was shown and the
/// statuses of its sites.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    public Dictionary<string, SiteStatus> Sites { get; set; }
}
