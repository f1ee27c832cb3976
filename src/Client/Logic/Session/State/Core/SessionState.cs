namespace Shared.Client.Logic.Session.State.Core;

public class SessionState
{
}
