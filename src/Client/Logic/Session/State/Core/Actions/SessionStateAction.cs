namespace Shared.Client.Logic.Session.State.Core.Actions;

public class SessionStateAction
{
}
