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
            CertificateProvider => new ConnectCertificateLoginHandler(context.ActionCenter, context.AppSettings, context.LoginData,
                context.ControllerLoginApi, context.ClientCertificateStore),
            SamlProvider => new ConnectSamlLoginHandler(context.ActionCenter, context.AppSettings, context.LoginData,
                context.ControllerLoginApi, context.ProviderHandlerFactory),
            OidcProvider => new ConnectOidcLoginHandler(context.ActionCenter, context.AppSettings, context.LoginData,
                context.ControllerLoginApi, context.SecureStorage, context.ProviderHandlerFactory),
            _ => throw new ErrorMessageException($"Sign-in with '{identityProvider.Name}' is not supported by this client.")
        };
    }

    /// <summary>
    /// The handler that asks for the on-boarding OTP over the same login data, or null when the
    /// sign-in left no OTP seed.
    /// </summary>
    public static ILoginHandler CreateOnBoardingOtp(SessionLogic session)
    {
        var context = session.CurrentLoginHandlerContext;
        return context.LoginData?.OnBoardingOtpSeed is null
            ? null
            : new ConnectOnBoardingOtpLoginHandler(context.ActionCenter, context.AppSettings, context.LoginData, context.ControllerLoginApi);
    }
}
