namespace Shared.Client.Logic.Components.Session;

public enum ConnectionStatus
{
    Idle
}
