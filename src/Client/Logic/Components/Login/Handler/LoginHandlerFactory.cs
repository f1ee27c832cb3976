using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Picks the login handler of an identity provider kind for a session's sign-in attempt.
/// </summary>
public static class LoginHandlerFactory
{
    public static ILoginHandler Create(SessionLogic session, IdentityProvider identityProvider)
    {
        var context = session.CreateLoginHandlerContext(identityProvider);
        return identityProvider switch
        {
            CredentialsProvider => new ConnectCredentialsLoginHandler(context.ActionCenter, context.AppSettings,
                context.LoginData, context.ControllerLoginApi, context.RememberedCredentials, context.ProfileId),
            // Certificate, SAML and OIDC handlers are part 6's.
            _ => throw new ErrorMessageException($"Sign-in with '{identityProvider.Name}' is not supported by this client.")
        };
    }

    /// <summary>
    /// The handler that asks for the on-boarding OTP over the same login data (part 5), or null
    /// when there is none.
    /// </summary>
    public static ILoginHandler CreateOnBoardingOtp(SessionLogic session) => null;
}
