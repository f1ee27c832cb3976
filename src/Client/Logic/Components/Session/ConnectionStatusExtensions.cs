/*
 * Signed in means LoggedIn or Connected; Connected adds deployed sites to it.
 */
namespace Shared.Client.Logic.Components.Session;

public static class ConnectionStatusExtensions
{
    public static bool IsLoggedIn(this ConnectionStatus status) =>
        status is ConnectionStatus.LoggedIn or ConnectionStatus.Connected;
}
