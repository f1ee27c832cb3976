namespace Shared.Client.Logic.Components.ControlChannel;

public class ClaimsTokenInvalidException : System.Exception
{
    public string TokenId { get; }
}
