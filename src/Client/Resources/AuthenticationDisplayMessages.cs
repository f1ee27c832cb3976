namespace Shared.Client.Resources;

public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; }
}
