// Stand-in controller: sign-in with certificate, SAML and OIDC identity providers. The SAML and OIDC sign-in pages
// stand in for the identity provider (plain HTTP on loopback) and complete at once, for the user the request names
// (`user`, or OIDC `login_hint`) or else the provider's signInUser. Its tokens are JWTs of the controller's issuer.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Servers.Settings;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Servers;

/// <summary>
/// Describe hands the client the sign-in page, the OIDC authorize and token URLs, or a fresh
/// certificate challenge. Check then verifies what the client brings back. For SAML, it accepts a
/// JWT whose audience names the provider. For OIDC, the id token's issuer must match Issuer. For a
/// certificate, it needs a signature over a challenge, which is removed on first use and must chain
/// to ca. OIDC authorization codes are single-use, expire after five minutes and need a matching
/// S256 code verifier. ControllerPort and IdpPort start at zero and are set by
/// ControllerServer.StartAsync.
/// </summary>
public class ExternalSignIn(ControllerSettings settings, CertificateAuthority ca, JwtIssuer jwt)
{
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    private const int IdTokenLifetimeSeconds = 300;
    private const int RefreshTokenLifetimeSeconds = 30 * 24 * 3600;

    private readonly ConcurrentDictionary<string, DateTimeOffset> _challenges = new();
    private readonly ConcurrentDictionary<string, AuthorizationCode> _codes = new();

    public int ControllerPort { get; set; }

    public int IdpPort { get; set; }

    public void Map(WebApplication app)
    {
        app.MapGet("/saml/{name}/sso", (string name, HttpRequest request) => SamlSignIn(Provider(name, ProviderNameObject.TypeSaml), request));
        app.MapGet("/oidc/{name}/authorize", (string name, HttpRequest request) => Authorize(Provider(name, ProviderNameObject.TypeOidc), request));
        app.MapPost("/oidc/{name}/token", async (string name, HttpRequest request) =>
            Token(Provider(name, ProviderNameObject.TypeOidc), request.HasFormContentType ? await request.ReadFormAsync() : null));
    }

    /// <summary>
    /// What the client needs to sign in with the provider: the sign-in page, OIDC endpoints, a certificate challenge.
    /// </summary>
    public void Describe(IdentityProviderSettings provider, ProviderNameObject answer)
    {
        if (Is(provider, ProviderNameObject.TypeSaml))
        {
            answer.RedirectUrl = SamlSignInPage(provider);
        }
        else if (Is(provider, ProviderNameObject.TypeOidc))
        {
            answer.RedirectUrl = $"{Issuer(provider)}/authorize";
            answer.TokenUrl = $"{Issuer(provider)}/token";
            answer.ClientId = provider.ClientId;
        }
        else if (Is(provider, ProviderNameObject.TypeCertificate))
        {
            foreach (var old in _challenges.Where(c => c.Value < DateTimeOffset.UtcNow - ChallengeLifetime))
            {
                _challenges.TryRemove(old.Key, out _);
            }

            answer.Challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            _challenges[answer.Challenge] = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// The user a POST /authentication/ of a certificate, SAML or OIDC provider proves, or the error answer.
    /// </summary>
    public (UserSettings user, IResult error) Check(IdentityProviderSettings provider, LoginContract login)
    {
        string username;
        if (Is(provider, ProviderNameObject.TypeSaml))
        {
            if (string.IsNullOrEmpty(login.SamlResponse))
            {
                return (null, new SeeOther(SamlSignInPage(provider)));
            }

            username = Subject(jwt.Verify(login.SamlResponse), $"saml:{provider.Name}");
        }
        else if (Is(provider, ProviderNameObject.TypeOidc))
        {
            JsonElement? idToken = jwt.Verify(login.IdToken);
            username = idToken?.TryGetProperty("iss", out JsonElement issuer) == true && issuer.GetString() == Issuer(provider)
                ? Subject(idToken, provider.ClientId)
                : null;
        }
        else if (Is(provider, ProviderNameObject.TypeCertificate))
        {
            username = CertificateUser(login.SignedData);
        }
        else
        {
            return (null, Error(401, $"Sign-in of type '{provider.Type}' is not offered by this stand-in."));
        }

        UserSettings user = User(provider, username);
        if (user == null)
        {
            Console.WriteLine($"[controller] {provider.Type} sign-in with '{provider.Name}' refused");
            return (null, Error(401, "The sign-in could not be verified."));
        }

        return (user, null);
    }

    private IResult SamlSignIn(IdentityProviderSettings provider, HttpRequest request)
    {
        UserSettings user = User(provider, request.Query["user"].FirstOrDefault() ?? provider?.SignInUser);
        string relayState = request.Query["RelayState"];
        if (provider == null || user == null || string.IsNullOrEmpty(relayState))
        {
            return Error(400, "Unknown provider, user or missing RelayState.");
        }

        string response = Sign(user, $"saml:{provider.Name}", IdTokenLifetimeSeconds, null);
        string result = $"evsatix://{settings.Host}:{ControllerPort}/saml?RelayState={Uri.EscapeDataString(relayState)}&SAMLResponse={response}";
        Console.WriteLine($"[idp] SAML sign-in of '{user.Username}' with '{provider.Name}'");
        return new Found(result);
    }

    private IResult Authorize(IdentityProviderSettings provider, HttpRequest request)
    {
        IQueryCollection query = request.Query;
        string redirectUri = query["redirect_uri"];
        UserSettings user = User(provider, query["user"].FirstOrDefault() ?? query["login_hint"].FirstOrDefault() ?? provider?.SignInUser);
        if (provider == null || user == null || query["response_type"] != "code" || query["client_id"] != provider.ClientId ||
            query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]) ||
            !(redirectUri?.StartsWith("http://127.0.0.1:") == true || redirectUri?.StartsWith("http://localhost:") == true))
        {
            return Error(400, "Invalid authorization request.");
        }

        string code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _codes[code] = new AuthorizationCode(user, provider, redirectUri, query["code_challenge"], DateTimeOffset.UtcNow.AddMinutes(5));
        Console.WriteLine($"[idp] OIDC sign-in of '{user.Username}' with '{provider.Name}'");
        return new Found($"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    private IResult Token(IdentityProviderSettings provider, IFormCollection form)
    {
        UserSettings user = null;
        if (provider != null && form != null && form["client_id"] == provider.ClientId)
        {
            if (form["grant_type"] == "authorization_code" && _codes.TryRemove(form["code"].ToString(), out AuthorizationCode code) &&
                code.Provider == provider && code.RedirectUri == form["redirect_uri"] && code.Expires > DateTimeOffset.UtcNow &&
                Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) == code.CodeChallenge)
            {
                user = code.User;
            }
            else if (form["grant_type"] == "refresh_token" &&
                     jwt.Verify(form["refresh_token"]) is { } refresh && refresh.TryGetProperty("token_use", out JsonElement use) && use.GetString() == "refresh")
            {
                user = User(provider, Subject(refresh, provider.ClientId));
            }
        }

        if (user == null)
        {
            Console.WriteLine($"[idp] token request for '{provider?.Name}' refused");
            return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
        }

        Console.WriteLine($"[idp] tokens of '{user.Username}' for '{provider.Name}' ({form["grant_type"]})");
        return Results.Json(new
        {
            token_type = "Bearer",
            id_token = Sign(user, provider.ClientId, IdTokenLifetimeSeconds, Issuer(provider)),
            refresh_token = Sign(user, provider.ClientId, RefreshTokenLifetimeSeconds, null, "refresh"),
            expires_in = IdTokenLifetimeSeconds
        });
    }

    /// <summary>
    /// The username of a certificate whose signature over a challenge this controller issued checks out.
    /// </summary>
    private string CertificateUser(SignedData signedData)
    {
        if (signedData?.Data == null || !_challenges.TryRemove(signedData.Data, out DateTimeOffset issued) || issued < DateTimeOffset.UtcNow - ChallengeLifetime)
        {
            Console.WriteLine("[controller] certificate sign-in without a valid challenge");
            return null;
        }

        try
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedData.Certificate));
            using X509Certificate2 caCertificate = X509Certificate2.CreateFromPem(ca.CertificatePem);
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(caCertificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            using RSA key = certificate.GetRSAPublicKey();
            bool valid = chain.Build(certificate) && key != null &&
                         key.VerifyData(Encoding.UTF8.GetBytes(signedData.Data), Convert.FromBase64String(signedData.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return valid ? certificate.GetNameInfo(X509NameType.SimpleName, false) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            Console.WriteLine($"[controller] certificate sign-in refused: {e.Message}");
            return null;
        }
    }

    private string Sign(UserSettings user, string audience, int lifetimeSeconds, string issuer, string use = null)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new JsonObject
        {
            ["sub"] = user.Username,
            ["preferred_username"] = user.Username,
            ["aud"] = audience,
            ["iat"] = now,
            ["exp"] = now + lifetimeSeconds
        };
        if (issuer != null)
        {
            payload["iss"] = issuer;
        }

        if (use != null)
        {
            payload["token_use"] = use;
        }

        return jwt.Sign(payload);
    }

    /// <summary>
    /// The subject of a verified token issued for the audience.
    /// </summary>
    private static string Subject(JsonElement? payload, string audience) =>
        payload is { } claims && claims.TryGetProperty("aud", out JsonElement aud) && aud.GetString() == audience
            ? claims.GetProperty("sub").GetString()
            : null;

    private UserSettings User(IdentityProviderSettings provider, string username) =>
        provider == null || username == null
            ? null
            : settings.Users.Find(u => u.Username == username && (u.IdentityProvider == null || u.IdentityProvider == provider.Name));

    private IdentityProviderSettings Provider(string name, string type) =>
        settings.IdentityProviders.Find(p => p.Name == name && Is(p, type));

    private static bool Is(IdentityProviderSettings provider, string type) =>
        string.Equals(provider.Type, type, StringComparison.OrdinalIgnoreCase);

    private string IdpUrl => $"http://{settings.Host}:{IdpPort}";

    private string SamlSignInPage(IdentityProviderSettings provider) => $"{IdpUrl}/saml/{Uri.EscapeDataString(provider.Name)}/sso";

    private string Issuer(IdentityProviderSettings provider) => $"{IdpUrl}/oidc/{Uri.EscapeDataString(provider.Name)}";

    private static string Base64Url(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);

    private static IResult Error(int status, string message) => Results.Json(new { message }, Serializer.Options, statusCode: status);

    private record AuthorizationCode(UserSettings User, IdentityProviderSettings Provider, string RedirectUri, string CodeChallenge, DateTimeOffset Expires);

    /// <summary>
    /// A redirect whose body also carries the target (a plain fetch of the page prints it).
    /// </summary>
    private class Found(string location, int status = 302) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = status;
            context.Response.Headers.Location = location;
            context.Response.ContentType = "text/plain";
            return context.Response.WriteAsync(location + "\n");
        }
    }

    private class SeeOther(string location) : Found(location, 303);
}
