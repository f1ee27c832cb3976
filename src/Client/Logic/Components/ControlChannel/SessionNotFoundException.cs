namespace Shared.Client.Logic.Components.ControlChannel;

public class SessionNotFoundException : System.Exception
{

}
