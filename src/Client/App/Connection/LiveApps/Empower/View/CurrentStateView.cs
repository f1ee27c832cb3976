namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The state the UI shows, sent with the currentState notification.
/// </summary>
public class CurrentStateView
{
}
