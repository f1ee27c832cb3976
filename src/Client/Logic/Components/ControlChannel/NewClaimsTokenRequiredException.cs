namespace Shared.Client.Logic.Components.ControlChannel;

public class NewClaimsTokenRequiredException : System.Exception
{
    public string TokenId { get; }
}
