namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
    void ClearCookies();

    /// <summary>
    /// False while the platform has paused the client; login actions are then left unanswered.
    /// </summary>
    bool ShouldIBeRunning { get; }

    bool Pause { set; }
}
