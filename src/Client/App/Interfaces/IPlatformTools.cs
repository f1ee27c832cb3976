namespace Shared.Client.App.Interfaces;

/// <summary>
/// Platform services around the UI: cookie clean-up and pausing the client.
/// </summary>
public interface IPlatformTools
{
    void ClearCookies();

    bool ShouldIBeRunning { get; }

    bool Pause { set; }
}
