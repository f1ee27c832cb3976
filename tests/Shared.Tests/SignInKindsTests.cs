using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Servers;
using Servers.Settings;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;

namespace Shared.Tests;

/// <summary>
/// Certificate, SAML and OIDC sign-in as a UI drives them, against the controller stand-in and its sign-in pages.
/// </summary>
[Collection(ControllerStandInCollection.Name)]
public class SignInKindsTests(ControllerStandInFixture standIn) : IDisposable
{
    /// <summary>
    /// Auto-redirect is off so that SignInPageAsync can read the sign-in page's Location header
    /// instead of following it. The client is static and shared by all tests.
    /// </summary>
    private static readonly HttpClient Browser = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Each test instance gets a fresh folder, which every client it starts (restarts included)
    /// shares and Dispose removes.
    /// </summary>
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("signin-client-").FullName;

    [Fact]
    public async Task CertificateAsksForThePinRefusesAWrongOneCancelsSignsInAndCachesThePinUntilTurnedOff()
    {
        // The certificate is written under the data folder's certificates directory, so the client
        // started next lists it.
        string thumbprint = IssueCertificate("alice", "1234");
        await using var client = await StartAsync("certificate");
        await client.CallAsync("setPinCaching", true);
        // Turning PIN caching on before the first sign-in is what later lets the second
        // certificate sign-in skip the PIN prompt.
        var choice = await client.WaitForStateAsync(s => Login(s) is not null);
        Assert.Equal(thumbprint, Login(choice).Value.GetProperty("certificates")[0].GetProperty("id").GetString());

        // Passing the thumbprint in lower case expects the client to match certificate ids without
        // regard to case.
        await client.CallAsync("loginCertificate", thumbprint.ToLowerInvariant());
        await client.WaitForStateAsync(ShowsPin);
        await client.CallAsync("loginCertificatePin", "0000");
        await client.WaitForStateAsync(s => Error(s) == "The PIN is not correct." && ShowsPin(s));
        await client.CallAsync("loginCertificatePinCancel");
        // Cancelling the PIN must drop the chosen certificate as well as hide the PIN UI, not only
        // clear the error.
        await client.WaitForStateAsync(s => Login(s) is { } a && !a.TryGetProperty("selectedCertificate", out _) && !ShowsPin(s));
        await client.CallAsync("loginCertificate", thumbprint);
        await client.WaitForStateAsync(ShowsPin);
        await client.CallAsync("loginCertificatePin", "1234");
        await client.WaitForStateAsync(s => Status(s) == "loggedIn");

        await client.CallAsync("logout");
        await client.WaitForStateAsync(s => Login(s) is not null);
        await client.CallAsync("loginCertificate", thumbprint);
        // Waiting for either outcome and then asserting which one came makes the test fail at once
        // on a PIN prompt instead of timing out on loggedIn.
        Assert.False(ShowsPin(await client.WaitForStateAsync(s => Status(s) == "loggedIn" || ShowsPin(s))));

        // Caching is switched off while still signed in; the next sign-in is then expected to ask
        // for the PIN again.
        await client.CallAsync("setPinCaching", false);
        await client.CallAsync("logout");
        await client.WaitForStateAsync(s => Login(s) is not null);
        await client.CallAsync("loginCertificate", thumbprint);
        Assert.True(ShowsPin(await client.WaitForStateAsync(s => Status(s) == "loggedIn" || ShowsPin(s))));
    }

    [Fact]
    public async Task SamlLinkResultHandedToSetMimeUrlSignsIn()
    {
        await using var client = await StartAsync("saml");
        await client.WaitForStateAsync(s => Login(s) is not null);
        await client.CallAsync("loginSaml");
        string link = await client.WaitForLinkAsync();

        string result = await SignInPageAsync(link);
        // Inserting a 0 after "RelayState=" makes the relay state one the client never issued, so
        // it must refuse the result with an error answer rather than sign in.
        var unknown = await client.CallAsync("setMimeUrl", result.Replace("RelayState=", "RelayState=0"), false);
        Assert.Equal("No SAML sign-in is waiting for this result.", unknown.GetProperty("error").GetProperty("message").GetString());
        // The unaltered result is still accepted after the refused one, so a bad result does not
        // cancel the waiting sign-in.
        await client.CallAsync("setMimeUrl", result, false);
        await client.WaitForStateAsync(s => Status(s) == "loggedIn");
    }

    [Fact]
    public async Task OidcSignsInThroughTheRedirectThenFromTheStoredRefreshTokenUntilSwitchUser()
    {
        await using (var client = await StartAsync("oidc"))
        {
            await client.WaitForStateAsync(s => Login(s) is not null);
            await client.CallAsync("loginSaml");
            string redirect = await SignInPageAsync(await client.WaitForLinkAsync());
            // Fetching the redirect URL is what delivers the code to the client; its plain-text
            // answer is checked exactly, trailing newline included.
            Assert.Equal("Signed in. You can close this window.\n", await Browser.GetStringAsync(redirect));
            await client.WaitForStateAsync(s => Status(s) == "loggedIn");
        }

        // Passing null keeps the profile stored in the shared data folder instead of adding one,
        // so the restarted client finds the refresh token saved by the first run.
        await using var restarted = await StartAsync(null);
        await restarted.WaitForStateAsync(s => Login(s) is { } a && a.TryGetProperty("username", out JsonElement u) && u.GetString() == "bob");
        // No link is awaited here: the second sign-in is expected to succeed from the refresh
        // token alone.
        await restarted.CallAsync("loginSaml");
        await restarted.WaitForStateAsync(s => Status(s) == "loggedIn");

        await restarted.CallAsync("logout");
        await restarted.WaitForStateAsync(s => Login(s) is not null);
        await restarted.CallAsync("switchUserExternal");
        string link = await restarted.WaitForLinkAsync();
        // switchUserExternal is expected to forget the stored refresh token before the new browser
        // sign-in completes.
        Assert.Null(restarted.Factory.SecureStorage.FetchOidcRefreshToken("oidc"));
        await Browser.GetStringAsync(await SignInPageAsync(link + "&user=alice"));
        await restarted.WaitForStateAsync(s => Status(s) == "loggedIn");
        // The stored token is read back and parsed to prove it now belongs to the newly signed-in
        // user.
        Assert.Equal("alice", OidcRefreshToken.CreateFromJson(restarted.Factory.SecureStorage.FetchOidcRefreshToken("oidc")).Username);
    }

    [Fact]
    public async Task AnAutomaticSignInThatCannotReachTheControllerShowsTheSignInWithTheError()
    {
        var folder = Directory.CreateTempSubdirectory("saml-standin-").FullName;
        // Port 0 lets the server pick a free port, which ProfileUrls then reports in the profile
        // URL.
        var server = new ControllerServer(new ControllerSettings { Port = 0, IdentityProviders = [new IdentityProviderSettings { Name = "saml", Type = "Saml" }] },
            new GatewaySettings(), folder);
        await server.StartAsync();
        await using var client = await UiTests.Client.StartAsync(_dataFolder);
        await client.CallAsync("setProvidedUrl", server.ProfileUrls().Single().url);
        await client.CallAsync("setAutoSaml", true);
        await client.WaitForStateAsync(s => Login(s) is not null);
        // The controller is stopped before "ready", so the automatic SAML sign-in that ready
        // starts cannot reach it.
        await server.DisposeAsync();

        await client.CallAsync("ready");
        // Both the ongoing and authenticating flags must be cleared alongside the error, so the
        // sign-in action is usable again.
        await client.WaitForStateAsync(s => Error(s) is not null && Login(s) is { } a && !a.GetProperty("autoLoginOngoing").GetBoolean() &&
                                            !a.GetProperty("authenticating").GetBoolean());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RefusedRefreshTokenIsForgottenAndTheBrowserSignInStarts()
    {
        var storage = new SecureStorage(_dataFolder);
        // A stored token is placed beforehand so the test can prove the handler deletes it, not
        // merely that none exists.
        storage.StoreOidcRefreshToken("oidc", "{}");
        string idp = $"http://127.0.0.1:{standIn.Server.IdpPort}/oidc/oidc";
        var details = new ProviderNameObject { Name = "oidc", Type = "Oidc", RedirectUrl = $"{idp}/authorize", TokenUrl = $"{idp}/token", ClientId = "zt-client" };
        var provider = (OidcProvider)IdentityProvider.CreateDefaultProviderFromContract(details);
        provider.RefreshToken = "not-a-refresh-token";
        string link = null;
        // The last callback captures the browser link the handler opens; the other callback is
        // ignored.
        var handler = new ProviderHandlerFactory(storage, (_, _) => { }, url => link = url).CreateProviderHandler(provider, false);

        // RenewToken is expected to report failure for the refused refresh token; the link check
        // below shows a browser sign-in started instead.
        Assert.False(handler.RenewToken(() => { }, null, false, false));
        handler.CleanUp();

        // The link must start an authorization-code request at the provider's authorize URL.
        Assert.StartsWith(details.RedirectUrl + "?response_type=code", link);
        Assert.Null(provider.RefreshToken);
        Assert.Null(storage.FetchOidcRefreshToken("oidc"));
    }

    /// <summary>
    /// Runs after each test; every client started on the folder must have been disposed by then.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(_dataFolder, true);
    }

    /// <summary>
    /// A started client with the stand-in's profile of the provider selected (none: the profiles it keeps).
    /// </summary>
    private async Task<UiTests.Client> StartAsync(string provider)
    {
        // The client is started on this test's data folder, so profiles and tokens from an earlier
        // client in the same test are kept.
        var client = await UiTests.Client.StartAsync(_dataFolder);
        // "ready" is sent before a profile is added, as in the other tests.
        await client.CallAsync("ready");
        if (provider != null)
        {
            await client.CallAsync("setProvidedUrl", standIn.Server.ProfileUrls().First(p => p.provider == provider).url);
        }

        return client;
    }

    private string IssueCertificate(string user, string pin) =>
        ClientCertificateIssuer.Issue(standIn.Server.Ca, new Servers.Settings.UserSettings { Username = user }, pin,
            Path.Combine(_dataFolder, "certificates")).thumbprint;

    /// <summary>
    /// Where the sign-in page sends the browser.
    /// </summary>
    private static async Task<string> SignInPageAsync(string link)
    {
        using HttpResponseMessage page = await Browser.GetAsync(link);
        // The null-forgiving operator lets a page that answers without a redirect fail here with
        // an exception.
        return page.Headers.Location!.ToString();
    }

    private static string Status(JsonElement state) => state.GetProperty("connectionStatus").GetString();

    /// <summary>
    /// Casting to JsonElement? makes FirstOrDefault return null when no sign-in action is present,
    /// instead of a default JsonElement that would throw on use.
    /// </summary>
    private static JsonElement? Login(JsonElement state) =>
        state.GetProperty("actions").EnumerateArray().Cast<JsonElement?>()
            .FirstOrDefault(a => a.Value.GetProperty("type").GetString() is "certificateLogin" or "externalLogin");

    /// <summary>
    /// Comparing with true treats a missing sign-in action as no PIN UI.
    /// </summary>
    private static bool ShowsPin(JsonElement state) => Login(state)?.GetProperty("showPinUi").GetBoolean() == true;

    /// <summary>
    /// Null when there is no sign-in action or it carries no errorMessage; otherwise the message
    /// text.
    /// </summary>
    private static string Error(JsonElement state) =>
        Login(state) is { } a && a.TryGetProperty("errorMessage", out JsonElement error) ? error.GetProperty("message").GetString() : null;
}
