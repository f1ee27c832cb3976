namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Where a session is in its sign-in: Idle (not started), Initializing (contacting the controller),
/// WaitingForLogin (a login action waits for the user), LoggingIn, LoggedIn (tokens held) and
/// Connected (sites deployed).
/// </summary>
public enum ConnectionStatus
{
    Idle,
    Initializing,
    WaitingForLogin,
    LoggingIn,
    LoggedIn,
    Connected
}
