namespace Shared.Client.Resources;

/// <summary>
/// Messages that depend on the kind of sign-in; the default fits a username and password.
/// </summary>
public class AuthenticationDisplayMessages(string authenticationFailed = "Invalid username or password.")
{
    public string AuthenticationFailed { get; } = authenticationFailed;
}
