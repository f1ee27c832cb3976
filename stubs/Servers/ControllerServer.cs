// Stand-in controller: HTTPS on loopback serving every endpoint ControllerFetcher calls, with users, identity
// providers and sites from its settings file. Tokens are RS256 JWTs signed with its own key.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Servers.Settings;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Servers;

/// <summary>
/// Starts Kestrel with an HTTPS port and a plain HTTP sign-in port on loopback. The real ports are
/// read back only after start, so ProfileUrl and the sign-in URLs need StartAsync to have run
/// first. Endpoints that need a session go through WithSession. WithSession calls Session, which
/// decodes the Bearer header, verifies the claims token with Jwt and refuses unknown users or
/// providers and revoked session ids. Revoked sessions, on-boarding cookies and answered remedies
/// live only in in-memory dictionaries keyed by cookie or session id. IssueClaimsToken reads the
/// remedies each time it signs, so a refreshed token carries them too.
/// </summary>
public sealed class ControllerServer : IAsyncDisposable
{
    private readonly ControllerSettings _settings;
    private readonly GatewaySettings _gateway;
    private readonly string _dataFolder;
    private readonly ConcurrentDictionary<string, bool> _revokedSessions = new();
    private readonly ConcurrentDictionary<string, string> _onBoardingCookies = new();
    private readonly ConcurrentDictionary<string, string[]> _remedies = new();
    private readonly OtpVerifier _otp;
    private readonly ExternalSignIn _externalSignIn;
    private WebApplication _app;

    public ControllerServer(ControllerSettings settings, GatewaySettings gateway, string dataFolder)
    {
        _settings = settings;
        _gateway = gateway;
        _dataFolder = dataFolder;
        Ca = new CertificateAuthority(dataFolder);
        Jwt = new JwtIssuer(dataFolder);
        _otp = new OtpVerifier(settings);
        _externalSignIn = new ExternalSignIn(settings, Ca, Jwt);
    }

    public CertificateAuthority Ca { get; }

    public JwtIssuer Jwt { get; }

    public int Port { get; private set; }

    /// <summary>
    /// The plain HTTP port of the SAML and OIDC sign-in pages.
    /// </summary>
    public int IdpPort { get; private set; }

    /// <summary>
    /// The device claims last sent per user (untrustedClaimsToken payload).
    /// </summary>
    public ConcurrentDictionary<string, JsonElement> DeviceClaims { get; } = new();

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var serverCertificate = Ca.IssueServerCertificate(_settings.Host);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, _settings.Port, listen => listen.UseHttps(serverCertificate));
            kestrel.Listen(IPAddress.Loopback, _settings.IdpPort);
        });
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            await next(context);
            Console.WriteLine($"[controller] {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        });
        MapEndpoints(_app);
        _externalSignIn.Map(_app);
        await _app.StartAsync();
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        Port = new Uri(addresses.First(a => a.StartsWith("https:"))).Port;
        IdpPort = _externalSignIn.IdpPort = new Uri(addresses.First(a => a.StartsWith("http:"))).Port;
        _externalSignIn.ControllerPort = Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
    }

    /// <summary>
    /// evsatix://host:port/base64url({"name", "caFingerprint", "nextCaFingerprint", "identityProvider", "grouping"}).
    /// </summary>
    public string ProfileUrl(IdentityProviderSettings provider)
    {
        string next = Ca.NextCertificatePem;
        var profile = new JsonObject
        {
            ["name"] = provider.ProfileName ?? _settings.ProfileName,
            ["caFingerprint"] = Ca.Fingerprint,
            ["nextCaFingerprint"] = next == null ? null : Shared.Cryptography.CertificateStringExtensions.GetSha256ThumbprintLower(next),
            ["identityProvider"] = provider.Name,
            ["grouping"] = _settings.Grouping == null ? null : new JsonObject { ["name"] = _settings.Grouping.Name, ["weight"] = _settings.Grouping.Weight }
        };
        string payload = System.Buffers.Text.Base64Url.EncodeToString(Encoding.UTF8.GetBytes(profile.ToJsonString()));
        return $"evsatix://{_settings.Host}:{Port}/{payload}";
    }

    public IEnumerable<(string provider, string url)> ProfileUrls() => _settings.IdentityProviders.Select(p => (p.Name, ProfileUrl(p)));

    private void MapEndpoints(WebApplication app)
    {
        app.MapGet("/certificate-authority/ca/", () => Json(new CertificateContract { Certificate = Ca.CertificatePem }));
        app.MapGet("/certificate-authority/ca/next", (HttpRequest request) => WithSession(request, _ =>
            Ca.NextCertificatePem is { } next ? Json(new CertificateContract { Certificate = next }) : Error(404, "There is no next CA.")));
        app.MapGet("/identity-providers/by-id/{id}", (string id) => ProviderAnswer(_settings.IdentityProviders.Find(p => p.Id.ToString() == id)));
        app.MapGet("/identity-providers/{name}", (string name) => ProviderAnswer(_settings.IdentityProviders.Find(p => p.Name == name)));
        app.MapPost("/authentication/", async (HttpRequest request) => Authenticate(await Read<LoginContract>(request)));
        app.MapGet("/authentication/refresh-token", (HttpRequest request) => WithSession(request, session =>
            Json(new AuthenticationResponseContract { ClaimsToken = IssueClaimsToken(session.User, session.Provider, session.SessionId) })));
        app.MapPost("/authentication/logout/", (HttpRequest request) => WithSession(request, session =>
        {
            _revokedSessions[session.SessionId] = true;
            Console.WriteLine($"[controller] user '{session.User.Username}' signed out");
            return Json(new { });
        }));
        app.MapPost("/authentication/on-boarding/otp/initialize/", async (HttpRequest request) => InitializeOnBoardingOtp(await Read<LoginContract>(request)));
        app.MapPost("/authentication/on-boarding/otp/", async (HttpRequest request) => await OnBoardWithOtpAsync(await Read<LoginContract>(request)));
        app.MapGet("/authentication/otp/initialize/", (HttpRequest request) => WithSession(request, InitializeOtp));
        app.MapPost("/authentication/otp/initialize/", (HttpRequest request) => WithSession(request, InitializeOtp));
        app.MapPost("/authentication/otp/", async (HttpRequest request) =>
        {
            var otp = await Read<RadiusOtpContract>(request);
            return Session(request) is not { } session ? Error(401, "A valid claims token is required.")
                : await _otp.CheckAsync(session.User, otp?.Otp) ? Remedied(session, otp!.ClaimSuffix)
                : Error(401, "The one-time password is not valid.");
        });
        app.MapPost("/authentication/enter-password", async (HttpRequest request) =>
        {
            var contract = await Read<EnterPasswordContract>(request);
            return WithSession(request, session => contract != null && (session.Provider.Type == ProviderNameObject.TypeCredentials
                ? contract.Password == session.User.Password
                : _externalSignIn.Check(session.Provider, new LoginContract { SamlResponse = contract.SamlResponse, IdToken = contract.IdToken, SignedData = contract.SignedData })
                    .user?.Username == session.User.Username)
                ? Remedied(session, contract.ClaimSuffix)
                : Error(401, "The password is not valid."));
        });
        app.MapGet("/authorization/", (HttpRequest request) => WithSession(request, Authorize));
        app.MapPost("/certificate-authority/csr/client/", async (HttpRequest request) =>
        {
            var contract = await Read<PublicKeyContract>(request);
            return WithSession(request, session => string.IsNullOrEmpty(contract?.PublicKey)
                ? Error(400, "A public key is required.")
                : Json(new CertificateContract { Certificate = Ca.SignClientCertificate(contract.PublicKey, session.DistinguishedName, _settings.VpnCertificateLifetimeDays) }));
        });
        app.MapGet("/device-scripts/download", (HttpRequest request) => WithSession(request, _ => DownloadScripts(request.Query["name"])));
        app.MapPost("/logs/{id}", async (HttpRequest request, string id) =>
        {
            if (Session(request) == null)
            {
                return Error(401, "A valid claims token is required.");
            }

            IFormFile file = (await request.ReadFormAsync()).Files.FirstOrDefault();
            if (file == null)
            {
                return Error(400, "A file is required.");
            }

            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploaded-logs")).FullName;
            string path = Path.Combine(folder, $"{Path.GetFileName(id)}-{Path.GetFileName(file.FileName)}");
            await using (FileStream target = File.Create(path))
            {
                await file.CopyToAsync(target);
            }

            Console.WriteLine($"[controller] logs of '{request.Query["hostname"]}' saved to {path}");
            return Json(new { });
        });
    }

    private IResult ProviderAnswer(IdentityProviderSettings provider)
    {
        return provider == null
            ? Error(404, "No such identity provider.")
            : Json(Describe(new ProviderNameObject { Id = provider.Id, Name = provider.Name, Type = provider.Type }, provider));
    }

    private ProviderNameObject Describe(ProviderNameObject answer, IdentityProviderSettings provider)
    {
        _externalSignIn.Describe(provider, answer);
        return answer;
    }

    private (UserSettings user, IdentityProviderSettings provider, IResult error) CheckCredentials(LoginContract login)
    {
        IdentityProviderSettings provider = _settings.IdentityProviders.Find(p => p.Name == login?.ProviderName);
        if (provider == null)
        {
            return (null, null, Error(404, "No such identity provider."));
        }

        if (!string.Equals(provider.Type, ProviderNameObject.TypeCredentials, StringComparison.OrdinalIgnoreCase))
        {
            var (externalUser, externalError) = _externalSignIn.Check(provider, login);
            return (externalUser, provider, externalError);
        }

        UserSettings user = _settings.Users.Find(u => u.Username == login.Username && (u.IdentityProvider == null || u.IdentityProvider == provider.Name));
        if (user == null || user.Password != login.Password)
        {
            Console.WriteLine($"[controller] sign-in of '{login.Username}' refused: wrong username or password");
            return (null, provider, Error(401, "Invalid username or password."));
        }

        return (user, provider, null);
    }

    private IResult Authenticate(LoginContract login)
    {
        var (user, provider, error) = CheckCredentials(login);
        if (error != null)
        {
            return error;
        }

        if (user.OnBoardingOtp && !(login.OnBoardingCookie != null && _onBoardingCookies.TryGetValue(login.OnBoardingCookie, out string owner) && owner == user.Username))
        {
            Console.WriteLine($"[controller] user '{user.Username}' needs on-boarding OTP");
            return Results.Json(new { otpRequired = true, otpMessage = "Enter the code of your authenticator app.", username = user.Username }, Serializer.Options, statusCode: 412);
        }

        return AuthenticationAnswer(user, provider, null);
    }

    private IResult AuthenticationAnswer(UserSettings user, IdentityProviderSettings provider, string onBoardingCookie)
    {
        Console.WriteLine($"[controller] user '{user.Username}' signed in with '{provider.Name}'");
        List<SiteSettings> sites = EntitledSites(user).ToList();
        return Json(new AuthenticationResponseContract
        {
            ClaimsToken = IssueClaimsToken(user, provider, Guid.NewGuid().ToString()),
            OnBoardingCookie = onBoardingCookie,
            DnsServers = sites.SelectMany(s => s.DnsServers).Distinct().ToList(),
            DnsSearchDomains = sites.SelectMany(s => s.DnsSearchDomains).Distinct().ToList(),
            PasswordWarning = user.PasswordExpiresInDays is { } days
                ? new PasswordWarningContract { Message = $"Your password expires in {days} days.", Expires = DateTime.UtcNow.AddDays(days) }
                : null
        });
    }

    private IResult InitializeOnBoardingOtp(LoginContract login)
    {
        var (user, _, error) = CheckCredentials(login);
        if (error != null)
        {
            return error;
        }

        return _otp.Seed(user, true) is { } seed ? Json(seed) : Error(404, "The user has no OTP secret.");
    }

    private async Task<IResult> OnBoardWithOtpAsync(LoginContract login)
    {
        var (user, provider, error) = CheckCredentials(login);
        if (error != null)
        {
            return error;
        }

        if (!await _otp.CheckAsync(user, login.Otp?.Otp))
        {
            Console.WriteLine($"[controller] on-boarding OTP of '{user.Username}' refused");
            return Error(401, "The one-time password is not valid.");
        }

        string cookie = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _onBoardingCookies[cookie] = user.Username;
        return AuthenticationAnswer(user, provider, cookie);
    }

    private IResult InitializeOtp(SessionInfo session)
    {
        return _otp.Seed(session.User, false) is { } seed ? Json(seed) : Error(404, "The user has no OTP secret.");
    }

    /// <summary>
    /// A new claims token of the session that also holds the remedy's claim suffix (the gateways look for it).
    /// </summary>
    private IResult Remedied(SessionInfo session, string claimSuffix)
    {
        _remedies.AddOrUpdate(session.SessionId, [claimSuffix ?? ""], (_, known) => [.. known, claimSuffix ?? ""]);
        Console.WriteLine($"[controller] '{session.User.Username}' answered the remedy '{claimSuffix}'");
        return Json(new AuthenticationResponseContract { ClaimsToken = IssueClaimsToken(session.User, session.Provider, session.SessionId) });
    }

    private IResult Authorize(SessionInfo session, HttpRequest request)
    {
        if (!string.IsNullOrEmpty(session.UntrustedClaimsToken))
        {
            try
            {
                DeviceClaims[session.User.Username] = TokenParser.ReadPayload<JsonElement>(session.UntrustedClaimsToken);
                Console.WriteLine($"[controller] device claims of '{session.User.Username}': {DeviceClaims[session.User.Username]}");
            }
            catch (FormatException e)
            {
                return Error(400, $"The device claims token is malformed: {e.Message}");
            }
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var tokens = new List<string>();
        int userIndex = _settings.Users.IndexOf(session.User);
        foreach (SiteSettings site in EntitledSites(session.User))
        {
            int siteIndex = _settings.Sites.IndexOf(site);
            var siteInfo = new EntitlementSiteInfo
            {
                Id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(site.Name))[..16]).ToString(),
                Name = site.Name,
                ApiVersion = 1,
                Gateways = [new EntitlementGatewayInfo { Name = $"{site.Name} gateway", Host = $"127.0.0.1:{_gateway.Port}", VpnProtocol = VpnProtocol.Tls, Weight = 1 }],
                Routes = site.Routes,
                Apps = site.Apps
            };
            tokens.Add(Jwt.Sign(new JsonObject
            {
                ["jti"] = Guid.NewGuid().ToString(),
                ["sid"] = session.SessionId,
                ["sub"] = session.User.Username,
                ["iat"] = now,
                ["exp"] = now + _settings.EntitlementTokenLifetimeSeconds,
                ["allocatedIpv4"] = $"100.64.{siteIndex + 1}.{userIndex + 2}",
                ["allocatedIpv6"] = $"fd00:64:{siteIndex + 1}::{userIndex + 2}",
                ["site"] = JsonSerializer.SerializeToNode(siteInfo, Serializer.Options)
            }));
        }

        Console.WriteLine($"[controller] authorized '{session.User.Username}' for {tokens.Count} site(s)");
        return Json(new AuthorizationResponseContract
        {
            EntitlementTokens = tokens,
            MessageOfTheDay = _settings.MessageOfTheDay,
            TrustedNetworkCheckDnsSuffix = _settings.TrustedNetworkCheckDnsSuffix,
            ProfileSettings = _settings.PushedProfiles is { Count: > 0 } pushed
                ? new ProfileSettingsContract { ProfileUrls = pushed.Select(name => ProfileUrl(_settings.IdentityProviders.Find(p => p.Name == name))).ToList() }
                : null
        });
    }

    private IResult DownloadScripts(IEnumerable<string> names)
    {
        var files = new List<DeviceScriptFileContract>();
        if (_settings.ScriptsFolder != null && Directory.Exists(_settings.ScriptsFolder))
        {
            foreach (string path in Directory.GetFiles(_settings.ScriptsFolder))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                if (names.Contains(name) || names.Contains(Path.GetFileName(path)))
                {
                    files.Add(new DeviceScriptFileContract { Name = name, Filename = Path.GetFileName(path), File = File.ReadAllBytes(path) });
                }
            }
        }

        return Json(new DeviceScriptFilesContract { Data = files });
    }

    private IEnumerable<SiteSettings> EntitledSites(UserSettings user)
    {
        return _settings.Sites.Where(site => site.Users.Count == 0 || site.Users.Contains(user.Username));
    }

    private string IssueClaimsToken(UserSettings user, IdentityProviderSettings provider, string sessionId)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jwt.Sign(new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString(),
            ["sid"] = sessionId,
            ["sub"] = user.Username,
            ["dn"] = DistinguishedName(user),
            ["idp"] = provider.Name,
            ["iat"] = now,
            ["exp"] = now + _settings.ClaimsTokenLifetimeSeconds,
            ["remedies"] = new JsonArray(_remedies.GetValueOrDefault(sessionId, []).Select(suffix => (JsonNode)suffix).ToArray())
        });
    }

    private static string DistinguishedName(UserSettings user) => user.DistinguishedName ?? $"CN={user.Username}";

    /// <summary>
    /// The caller's session from the Authorization header: "Bearer " + base64 of {"ClaimsToken", "UntrustedClaimsToken"}.
    /// </summary>
    private SessionInfo Session(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var contract = Serializer.ToObject<AuthTokenContract>(Encoding.UTF8.GetString(Convert.FromBase64String(header["Bearer ".Length..])));
            if (Jwt.Verify(contract?.ClaimsToken) is not { } claims || !claims.TryGetProperty("sid", out JsonElement sid))
            {
                return null;
            }

            string username = claims.GetProperty("sub").GetString();
            UserSettings user = _settings.Users.Find(u => u.Username == username);
            IdentityProviderSettings provider = _settings.IdentityProviders.Find(p => p.Name == claims.GetProperty("idp").GetString());
            if (user == null || provider == null || _revokedSessions.ContainsKey(sid.GetString()!))
            {
                return null;
            }

            return new SessionInfo(user, provider, sid.GetString(), DistinguishedName(user), contract.UntrustedClaimsToken);
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException)
        {
            return null;
        }
    }

    private IResult WithSession(HttpRequest request, Func<SessionInfo, IResult> answer)
    {
        SessionInfo session = Session(request);
        return session == null ? Error(401, "A valid claims token is required.") : answer(session);
    }

    private IResult WithSession(HttpRequest request, Func<SessionInfo, HttpRequest, IResult> answer)
    {
        return WithSession(request, session => answer(session, request));
    }

    private static async Task<T> Read<T>(HttpRequest request) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, Serializer.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Json(object value) => Results.Json(value, Serializer.Options);

    private static IResult Error(int status, string message) => Results.Json(new { message }, Serializer.Options, statusCode: status);
}
