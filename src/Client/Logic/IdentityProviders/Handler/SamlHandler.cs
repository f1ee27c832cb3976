using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Web;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// SAML sign-in through the browser: the sign-in page link (with a fresh RelayState) goes to the UI; the controller
/// hands the result back as evsatix://&lt;controller&gt;/saml?RelayState=...&amp;SAMLResponse=..., which the UI passes to
/// setMimeUrl. The RelayState finds the waiting handler.
/// </summary>
public class SamlHandler(SamlProvider provider, Action<string, Guid?> sendSamlLink) : ProviderHandler
{
    private const string ResultPath = "saml";

    private static readonly ConcurrentDictionary<string, SamlHandler> Waiting = new();

    private string _relayState;
    private Action _onHandlerInput;

    public override bool RenewToken(Action onHandlerInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        if (string.IsNullOrEmpty(provider.RedirectUrl))
        {
            Log.Warn($"{provider} has no sign-in page.");
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        CleanUp();
        _onHandlerInput = onHandlerInput;
        _relayState = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        Waiting[_relayState] = this;
        Log.Info($"SAML sign-in with {provider} started{(autoLoginOngoing ? " automatically" : "")}.");
        SendLink(liveAppInstance);
        return false;
    }

    /// <summary>
    /// Sends the link of the sign-in under way again (to the live app instance asking now).
    /// </summary>
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        if (_relayState == null || samlProvider != provider)
        {
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        SendLink(liveAppInstance);
    }

    public override void CleanUp()
    {
        if (_relayState != null)
        {
            Waiting.TryRemove(_relayState, out _);
            _relayState = null;
        }
    }

    /// <summary>
    /// True for an evsatix:// URL that carries a SAML sign-in result.
    /// </summary>
    public static bool IsSignInResult(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Profile.Scheme && uri.AbsolutePath.Trim('/') == ResultPath;

    /// <summary>
    /// Hands a sign-in result to the handler that waits for its RelayState.
    /// </summary>
    /// <exception cref="ErrorMessageException">No sign-in waits for this result.</exception>
    public static void CompleteSignIn(string url)
    {
        var query = HttpUtility.ParseQueryString(new Uri(url).Query);
        string relayState = query["RelayState"];
        if (relayState == null || !Waiting.TryRemove(relayState, out SamlHandler handler))
        {
            throw new ErrorMessageException("No SAML sign-in is waiting for this result.");
        }

        handler.Complete(query["SAMLResponse"]);
    }

    private void Complete(string samlResponse)
    {
        _relayState = null;
        provider.SetToken(samlResponse);
        Log.Info($"SAML sign-in result for {provider} received{(provider.Token == null ? " without a response" : "")}.");
        _onHandlerInput?.Invoke();
    }

    private void SendLink(Guid? liveAppInstance)
    {
        string separator = provider.RedirectUrl.Contains('?') ? "&" : "?";
        sendSamlLink($"{provider.RedirectUrl}{separator}RelayState={_relayState}", liveAppInstance);
    }
}
