namespace Shared.Client.Logic.Components.Session;

public class SessionDetailsHandler
{
    public SessionDetails SessionDetails { get; }

    public event Action OnWebStatusUpdated;
}
