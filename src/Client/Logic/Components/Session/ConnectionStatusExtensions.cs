namespace Shared.Client.Logic.Components.Session;

public static class ConnectionStatusExtensions
{
    public static bool IsLoggedIn(this ConnectionStatus status) => throw new NotImplementedException();
}
