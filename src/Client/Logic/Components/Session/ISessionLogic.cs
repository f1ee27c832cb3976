using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

public interface ISessionLogic : System.IDisposable
{
    Profile Profile { get; }

    System.DateTimeOffset UnavailableAt { get; }

    /// <summary>
    /// Raised when the profile's controller failed (it is then marked unavailable).
    /// </summary>
    event Action OnCollectiveFailoverTriggered;

    ConnectionStatus ConnectionStatus { get; }

    bool IsSuspended { get; }

    IActionCenter ActionCenter { get; }

    ControllerDefinedClientSettings ClientSettings { get; }

    string HelpUrl { get; }

    SessionDetailsHandler SessionDetailsHandler { get; }

    Task ProcessAsync(Time currentTime);

    Task SuspendAsync();

    void Resume();

    bool IsLicenseExpiredErrorMessage();

    void ClearLoginErrorMessage();

    void ResetAllSitesDownTimeStamp();

    void Logout(bool removeCredentials, ErrorMessage errorMessage);

    void PortalBannerShown();

    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);

    void AbortPendingUserActions(System.Type userActionType);

    void LogExtraInfo(string systemTempDir);

    /// <summary>
    /// Whether the profile's controller answers now; used to choose within a profile group.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);

    /// <summary>
    /// How long the signed-in session may go without user activity (from the controller), or null.
    /// </summary>
    TimeSpan? InactivityTimeout { get; }
}
