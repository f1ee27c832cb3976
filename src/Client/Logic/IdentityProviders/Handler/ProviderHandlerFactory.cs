using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Creates the provider handler of an identity provider kind. Sign-in links reach the UI through the given senders
/// (SAML: with the live app instance that asked; OIDC: as a web link).
/// </summary>
public class ProviderHandlerFactory(ISecureStorage secureStorage, Action<string, Guid?> sendSamlLink, Action<string> sendWeblink)
{
    /// <summary>
    /// The handler for SAML and OIDC providers; null for kinds that sign in without a sign-in page (credentials,
    /// certificate). renewal: the handler renews the tokens of a signed-in session.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool renewal)
    {
        ProviderHandler handler = provider switch
        {
            SamlProvider saml => new SamlHandler(saml, sendSamlLink),
            OidcProvider oidc => new OidcHandler(oidc, secureStorage, sendWeblink),
            _ => null
        };
        if (handler != null)
        {
            Log.Debug($"Provider handler for {provider} ({(renewal ? "renewal" : "sign-in")}).");
        }

        return handler;
    }
}
