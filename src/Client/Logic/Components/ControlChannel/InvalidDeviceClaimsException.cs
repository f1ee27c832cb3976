namespace Shared.Client.Logic.Components.ControlChannel;

public class InvalidDeviceClaimsException : System.Exception
{

}
