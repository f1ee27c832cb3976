/*
 * Signs in to an OIDC provider and keeps its tokens current. RenewToken first tries a held refresh
 * token unless the user is being switched; if that fails, it opens a one-shot loopback HTTP
 * listener and sends the authorization link to the UI. ListenAsync waits for the browser's
 * redirect and exchanges the code for tokens. It then closes the listener and calls the
 * onHandlerInput callback stored by RenewToken. The listener and the link are shared between the
 * UI-facing calls and the listener task under _lock. Accepted tokens update the provider, and any
 * refresh token is saved in secure storage under the provider's name.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// OIDC sign-in as a native app (authorization code with PKCE, RFC 8252): a held refresh token gets new tokens
/// directly; otherwise the authorization link goes to the UI as a web link and the browser comes back to a loopback
/// listener, whose code is exchanged at the token endpoint. A new refresh token is kept in secure storage.
/// </summary>
public class OidcHandler(OidcProvider provider, ISecureStorage secureStorage, Action<string> sendWeblink) : ProviderHandler
{
    /// <summary>
    /// One client shared by all handlers. Each token request is cut off after 30 seconds, which
    /// surfaces as TaskCanceledException in RequestTokens.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Guards _listener and _link, which are read and written both from callers and from the
    /// background listener task.
    /// </summary>
    private readonly object _lock = new();
    private HttpListener _listener;
    private string _link;
    private Action _onHandlerInput;

    /// <summary>
    /// A true result means the refresh succeeded within this call. A false result means a browser
    /// sign-in was started, and the callback fires once the browser answers.
    /// </summary>
    public override bool RenewToken(Action onHandlerInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        _onHandlerInput = onHandlerInput;
        // A failed refresh falls through to the browser. If the endpoint cannot be reached,
        // RequestTokens throws and the exception leaves this method instead.
        if (!switchUser && !string.IsNullOrEmpty(provider.RefreshToken) && TryRefresh())
        {
            return true;
        }

        StartBrowserSignIn(switchUser);
        return false;
    }

    /// <summary>
    /// Sends the link of the sign-in under way again, or starts one.
    /// </summary>
    public void Retry(bool switchUser, Guid? liveAppInstance)
    {
        // The link is copied under the lock so that CleanUp or a finishing listener cannot clear
        // it between the check and the send.
        string link;
        lock (_lock)
        {
            link = _link;
        }

        if (link == null)
        {
            StartBrowserSignIn(switchUser);
        }
        else
        {
            sendWeblink(link);
        }
    }

    /// <summary>
    /// Closing the listener makes a pending GetContextAsync throw, which ends ListenAsync quietly
    /// without calling the callback.
    /// </summary>
    public override void CleanUp()
    {
        lock (_lock)
        {
            _listener?.Close();
            _listener = null;
            _link = null;
        }
    }

    private bool TryRefresh()
    {
        Log.Info($"Getting new tokens of {provider} with the refresh token.");
        OidcTokenResponse answer = RequestTokens(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = provider.RefreshToken,
            ["client_id"] = provider.ClientId
        });
        // A missing ID token counts as a refusal. The refresh token is then dropped from memory
        // and from storage, so later renewals go straight to the browser.
        if (string.IsNullOrEmpty(answer.IdToken))
        {
            Log.Warn($"{provider} refused the refresh token ({answer.Error}): signing in through the browser.");
            provider.RefreshToken = null;
            secureStorage.RemoveOidcRefreshToken(provider.Name);
            return false;
        }

        Accept(answer);
        return true;
    }

    /// <summary>
    /// Throws before anything starts if either endpoint is missing, so no listener is left open.
    /// </summary>
    private void StartBrowserSignIn(bool switchUser)
    {
        if (string.IsNullOrEmpty(provider.AuthorizationUrl) || string.IsNullOrEmpty(provider.TokenUrl))
        {
            Log.Warn($"{provider} has no authorization or token endpoint.");
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }

        // Stops any earlier sign-in first, so only one listener and one link exist at a time.
        CleanUp();
        string state = RandomString(16);
        string codeVerifier = RandomString(32);
        // PKCE S256: the challenge is the base64url SHA-256 of the verifier's ASCII bytes. Only
        // the verifier, sent later in ExchangeCode, proves this client started the flow.
        string codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        var listener = new HttpListener();
        // The loopback port is chosen by letting the OS pick a free one. The trailing slash is
        // required for an HttpListener prefix.
        string redirectUri = $"http://127.0.0.1:{FreeLoopbackPort()}/";
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var query = new StringBuilder()
            .Append("response_type=code&scope=openid%20offline_access")
            .Append("&client_id=").Append(Uri.EscapeDataString(provider.ClientId ?? ""))
            .Append("&redirect_uri=").Append(Uri.EscapeDataString(redirectUri))
            .Append("&state=").Append(state)
            .Append("&code_challenge=").Append(codeChallenge)
            .Append("&code_challenge_method=S256");
        // Switching users forces a fresh login prompt. Otherwise the known username is suggested
        // as a login hint.
        if (switchUser)
        {
            query.Append("&prompt=login");
        }
        else if (!string.IsNullOrEmpty(provider.Username))
        {
            query.Append("&login_hint=").Append(Uri.EscapeDataString(provider.Username));
        }

        string link = $"{provider.AuthorizationUrl}{(provider.AuthorizationUrl.Contains('?') ? "&" : "?")}{query}";
        lock (_lock)
        {
            _listener = listener;
            _link = link;
        }

        // The listener runs in the background, fire and forget; its result comes back only through
        // the callback.
        _ = Task.Run(() => ListenAsync(listener, state, codeVerifier, redirectUri));
        Log.Info($"OIDC sign-in with {provider} waits for the browser on {redirectUri}.");
        sendWeblink(link);
    }

    /// <summary>
    /// Answers the browser's redirect: a request with this sign-in's state ends the sign-in (tokens or not).
    /// </summary>
    private async Task ListenAsync(HttpListener listener, string state, string codeVerifier, string redirectUri)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            var query = context.Request.QueryString;
            // Requests without the expected state, such as stray browser requests, get a 400 and
            // the listener keeps waiting.
            if (query["state"] != state)
            {
                Respond(context, HttpStatusCode.BadRequest, "This is not the sign-in the client waits for.");
                continue;
            }

            // An error redirect without a code still ends the sign-in, just without tokens.
            bool signedIn = query["code"] is { } code && ExchangeCode(code, codeVerifier, redirectUri);
            if (!signedIn)
            {
                Log.Warn($"OIDC sign-in with {provider} failed: {query["error"] ?? "no tokens"}.");
            }

            Respond(context, signedIn ? HttpStatusCode.OK : HttpStatusCode.BadRequest,
                signedIn ? "Signed in. You can close this window." : "Sign-in failed. Please try again.");
            lock (_lock)
            {
                // Clears the shared fields only if no newer sign-in has replaced this listener in
                // the meantime.
                if (_listener == listener)
                {
                    _listener = null;
                    _link = null;
                }
            }

            listener.Close();
            // Called after the browser has been answered and the listener has been closed, whether
            // or not tokens were obtained.
            _onHandlerInput?.Invoke();
            return;
        }
    }

    private bool ExchangeCode(string code, string codeVerifier, string redirectUri)
    {
        // An unreachable endpoint becomes a false result here, so ListenAsync still answers the
        // browser and calls the callback.
        try
        {
            OidcTokenResponse answer = RequestTokens(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["client_id"] = provider.ClientId,
                ["code_verifier"] = codeVerifier
            });
            if (string.IsNullOrEmpty(answer.IdToken))
            {
                Log.Warn($"{provider} refused the authorization code: {answer.Error} {answer.ErrorDescription}");
                return false;
            }

            Accept(answer);
            return true;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn(e.Message);
            return false;
        }
    }

    /// <summary>
    /// POSTs a grant to the token endpoint; an error answer comes back with Error set.
    /// </summary>
    /// <exception cref="IOErrorMessageException">The token endpoint cannot be reached.</exception>
    private OidcTokenResponse RequestTokens(Dictionary<string, string> form)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, provider.TokenUrl) { Content = new FormUrlEncodedContent(form) };
            using HttpResponseMessage response = Http.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            string body = reader.ReadToEnd();
            try
            {
                // A JSON body is returned even on an HTTP error status, so the endpoint's error
                // fields reach the caller. A literal null body is turned into an "empty answer"
                // error.
                return JsonSerializer.Deserialize<OidcTokenResponse>(body) ?? new OidcTokenResponse { Error = "empty answer" };
            }
            catch (JsonException)
            {
                // A body that is not JSON keeps only the status code, for example "HTTP 502".
                return new OidcTokenResponse { Error = $"HTTP {(int)response.StatusCode}" };
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            Log.Warn($"Token endpoint of {provider} not reachable: {e.Message}");
            throw new IOErrorMessageException($"The identity provider could not be reached: {e.Message}");
        }
    }

    /// <summary>
    /// The username is the first non-empty claim among preferred_username, email and sub. An
    /// unreadable ID token leaves it null but still stores the tokens.
    /// </summary>
    private void Accept(OidcTokenResponse answer)
    {
        string username = null;
        try
        {
            JsonElement claims = TokenParser.ReadPayload<JsonElement>(answer.IdToken);
            username = new[] { "preferred_username", "email", "sub" }
                .Select(name => claims.TryGetProperty(name, out JsonElement value) ? value.GetString() : null)
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            Log.Warn($"The ID token of {provider} is not readable: {e.Message}");
        }

        provider.SetTokens(answer.IdToken, answer.RefreshToken, username);
        // Only a non-empty refresh token is stored. Whether the provider keeps an older one when
        // the answer has none depends on SetTokens.
        if (!string.IsNullOrEmpty(provider.RefreshToken))
        {
            secureStorage.StoreOidcRefreshToken(provider.Name,
                new OidcRefreshToken { Username = provider.Username, RefreshToken = provider.RefreshToken }.ToJson());
        }

        Log.Info($"New tokens of {provider} for '{provider.Username}'.");
    }

    /// <summary>
    /// A browser that has already closed the connection is only logged, so the sign-in still
    /// completes.
    /// </summary>
    private static void Respond(HttpListenerContext context, HttpStatusCode status, string text)
    {
        try
        {
            byte[] body = Encoding.UTF8.GetBytes(text + "\n");
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException)
        {
            Log.Debug($"The browser left before the answer: {e.Message}");
        }
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Base64url of the given count of random bytes; 16 bytes give 22 characters and 32 bytes give
    /// 43, since the encoding adds no padding.
    /// </summary>
    private static string RandomString(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
