namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gets new tokens of an external identity provider (SAML, OIDC) for a sign-in or a token renewal, usually through
/// a sign-in page the UI opens in the browser.
/// </summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Stops waiting for a sign-in that is under way (no input is reported any more).
    /// </summary>
    public abstract void CleanUp();

    /// <summary>
    /// Starts getting new tokens. Returns true when the tokens were obtained within this call (no browser needed);
    /// otherwise onHandlerInput is called once the sign-in page has answered (with or without tokens).
    /// </summary>
    /// <exception cref="Shared.Client.Logic.Exceptions.ErrorMessageException">The sign-in cannot start.</exception>
    public abstract bool RenewToken(Action onHandlerInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);
}
