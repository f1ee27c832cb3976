using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Holds a session's details and tells listeners when they change.
/// </summary>
public class SessionDetailsHandler
{
    public SessionDetails SessionDetails { get; } = new();

    public event Action OnWebStatusUpdated;

    public void SetPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }

    /// <summary>
    /// Returns whether the error changed.
    /// </summary>
    public bool SetErrorMessage(ErrorMessage errorMessage)
    {
        if (SessionDetails.ErrorMessage?.Message == errorMessage?.Message && SessionDetails.ErrorMessage?.Code == errorMessage?.Code)
        {
            return false;
        }

        SessionDetails.ErrorMessage = errorMessage;
        OnWebStatusUpdated?.Invoke();
        return true;
    }
}
