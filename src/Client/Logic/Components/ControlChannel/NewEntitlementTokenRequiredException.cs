namespace Shared.Client.Logic.Components.ControlChannel;

public class NewEntitlementTokenRequiredException : System.Exception
{
    public string TokenId { get; }
}
