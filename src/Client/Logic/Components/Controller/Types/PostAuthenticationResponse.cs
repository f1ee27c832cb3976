using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// What an authentication left for the caller: the new authentication data and its password warning.
/// </summary>
public class PostAuthenticationResponse
{
    public PostAuthenticationResponse(AuthenticationData authenticationData)
    {
        AuthenticationData = authenticationData;
    }

    public AuthenticationData AuthenticationData { get; }

    public PasswordWarningContract PasswordWarning => AuthenticationData?.PasswordWarning;
}
