/*
 * Builds, in one pass over StatusProvider, a snapshot of what the UI renders; Create reads each
 * value once and the init-only properties hold it afterwards. Profiles, settings and pending
 * actions become view objects (ProfileView, SettingsView and ActionView dictionaries) so the UI
 * gets plain fields, while the error, client settings and sites are passed on without conversion.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The state the UI shows, sent with the currentState notification: the current session's status,
/// error, sites and pending actions, the profiles, the settings and the controller's client settings.
/// </summary>
public class CurrentStateView
{
    /// <summary>
    /// The ConnectionStatus enum name with its first letter lowered in Create.
    /// </summary>
    public string ConnectionStatus { get; init; }

    public bool Suspended { get; init; }

    public ErrorMessage Error { get; init; }

    public List<ProfileView> Profiles { get; init; }

    /// <summary>
    /// ExtractedId of the selected profile, or null when no profile is selected.
    /// </summary>
    public string SelectedProfile { get; init; }

    public bool ProfileSelectionOngoing { get; init; }

    public bool IsFallback { get; init; }

    /// <summary>
    /// False whenever there is no CurrentCollective, whatever IsProfileGroup says.
    /// </summary>
    public bool IsProfileGroup { get; init; }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; init; }

    /// <summary>
    /// On a fallback profile: since when the group's preferred profiles are unavailable.
    /// </summary>
    public DateTimeOffset? UnavailableSince { get; init; }

    /// <summary>
    /// Null when AppSettings has no LastProfileSwitch.
    /// </summary>
    public ProfileSwitching? ProfileSwitch { get; init; }

    /// <summary>
    /// One ActionView dictionary per pending consumer action, in the order
    /// GetPendingConsumerActions returns them.
    /// </summary>
    public List<Dictionary<string, object>> Actions { get; init; }

    public SettingsView Settings { get; init; }

    public ControllerDefinedClientSettings ClientSettings { get; init; }

    public bool PortalBannerShown { get; init; }

    public string HelpUrl { get; init; }

    public Dictionary<string, SiteStatus> Sites { get; init; }

    public static CurrentStateView Create(StatusProvider statusProvider)
    {
        // Only the first character is lowered below, e.g. "Connected" becomes "connected".
        var status = statusProvider.ConnectionStatus.ToString();
        var isFallback = statusProvider.IsSessionFallback();
        // DateTimeOffset.MaxValue stands for no value: it is used when the session is not a
        // fallback, and since the result is compared against it below, a MaxValue from
        // GetFirstUnavailableAtInGroup also turns into a null UnavailableSince.
        var unavailableSince = isFallback ? statusProvider.GetFirstUnavailableAtInGroup() : DateTimeOffset.MaxValue;
        return new CurrentStateView
        {
            ConnectionStatus = char.ToLowerInvariant(status[0]) + status[1..],
            Suspended = statusProvider.Suspended,
            Error = statusProvider.SessionDetailsHandler.SessionDetails.ErrorMessage,
            Profiles = statusProvider.SetupLogic.Profiles.Select(p => new ProfileView(p)).ToList(),
            SelectedProfile = statusProvider.SetupLogic.SelectedProfile?.ExtractedId,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            IsFallback = isFallback,
            IsProfileGroup = statusProvider.CurrentCollective != null && statusProvider.IsProfileGroup,
            ProfilesControlledByAdminCollectives = statusProvider.ProfilesControlledByAdminCollectives,
            UnavailableSince = unavailableSince == DateTimeOffset.MaxValue ? null : unavailableSince,
            ProfileSwitch = statusProvider.AppSettings.LastProfileSwitch?.SwitchingStatus,
            Actions = statusProvider.GetPendingConsumerActions().Select(ActionView.Create).ToList(),
            Settings = new SettingsView(statusProvider.AppSettings),
            ClientSettings = statusProvider.ClientSettings,
            PortalBannerShown = statusProvider.SessionDetailsHandler.SessionDetails.PortalBannerShown,
            HelpUrl = statusProvider.HelpUrl,
            Sites = statusProvider.SessionDetailsHandler.SessionDetails.Sites
        };
    }
}
