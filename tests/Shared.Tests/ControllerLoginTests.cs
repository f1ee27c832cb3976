using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Servers;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.Otp;
using Shared.Client.Logic.IdentityProviders;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Tests;

/// <summary>
/// Tests in the same xUnit collection share one fixture instance and do not run in parallel with
/// each other.
/// </summary>
[Collection(ControllerStandInCollection.Name)]
public class ControllerLoginTests(ControllerStandInFixture standIn)
{
    [Fact]
    public async Task LoginYieldsClaimsTokenEntitlementsAndStoredVpnCertificate()
    {
        using var client = new ClientStack();
        IdentityProvider provider = client.Initialize(standIn.Url, standIn.Server.Ca.Fingerprint);

        await client.LoginAsync(provider, standIn.Url, "alice", "secret-a");

        Assert.Equal("alice", client.Tokens.ClaimsToken.Info.Username);
        // Site A has no user list and Site B lists alice, so alice is expected to get both
        // entitlements, in that order.
        Assert.Equal(["Site A", "Site B"], client.Tokens.AuthorizationData.Tokens.Select(t => t.SiteInfo.Name));
        // The fixture passes a default GatewaySettings, whose port is 8444, so that port appears
        // in the gateway host.
        Assert.Equal("127.0.0.1:8444", client.Tokens.GetEntitlementToken("Site A").SiteInfo.Gateways[0].Host);
        Assert.Equal(["10.10.0.53"], client.Tokens.AuthenticationData.DnsServers);
        // The VPN certificate is expected to be stored under a name derived from the controller
        // URL and "CN=alice".
        string storageName = ControllerCertificate.CreateCertificateStorageName(standIn.Url, "CN=alice");
        Assert.Equal(client.Certificates.VpnCertificate, client.Storage.FetchClientCertificate(storageName));
        using X509Certificate2 vpn = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(client.Certificates.VpnCertificate), null);
        Assert.True(vpn.HasPrivateKey);
        Assert.Equal(standIn.Server.Ca.CertificatePem.GetSha256ThumbprintLower(), client.Storage.FetchCaCertificate("127.0.0.1", false).GetSha256ThumbprintLower());

        string log = Path.Combine(client.Folder, "app.log");
        File.WriteAllText(log, "log line");
        client.Api.Fetcher.UploadLogs(client.Tokens.ClaimsToken, log, "upload1", "client-host");
        Assert.Equal("log line", File.ReadAllText(Path.Combine(standIn.Folder, "uploaded-logs", "upload1-app.log")));
    }

    [Fact]
    public async Task PushApprovedAfterTheCancelIsDropped()
    {
        using var client = new ClientStack();
        IdentityProvider provider = client.Initialize(standIn.Url, standIn.Server.Ca.Fingerprint);
        // dave needs an on-boarding OTP, so the password login throws OnBoardingOtpException
        // first; the test then answers with "push", dave's MFA mode.
        await Assert.ThrowsAsync<OnBoardingOtpException>(() => client.LoginAsync(provider, standIn.Url, "dave", "secret-d"));
        // The isCanceled callback (checks++ > 0) returns false on its first call and true on every
        // later call. Cancellation therefore shows up only after the push request has started, and
        // the test expects OtpCanceledException with no claims token stored.
        var checks = 0;

        // Canceled after the request went out, before the approval came back.
        await Assert.ThrowsAsync<OtpCanceledException>(() => client.LoginApi.LoginWithOnBoardingOtpAsync(new LoginData(provider, standIn.Url), "push", () => checks++ > 0));

        Assert.Null(client.Tokens.ClaimsToken);
    }

    [Fact]
    public void OtherCaFingerprintGivesInvalidCertificateError()
    {
        using var client = new ClientStack();

        var error = Assert.Throws<ErrorMessageException>(() => client.Initialize(standIn.Url, new string('0', 64)));

        Assert.Equal(DisplayMessages.InvalidCertificateError, error.Message);
    }

    [Fact]
    public void StoppedControllerGivesIOError()
    {
        // Binding to port 0 makes the OS pick a free port; stopping the listener at once leaves a
        // port that nothing is expected to listen on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new ClientStack();

        // The failed connection is expected to surface as IOErrorMessageException.
        Assert.Throws<IOErrorMessageException>(() => client.Initialize(new ControllerUrl($"127.0.0.1:{port}"), standIn.Server.Ca.Fingerprint));
    }

    [Fact]
    public async Task ControllerLogicKeepsTokensFreshAndLogsOutOnDispose()
    {
        using var client = new ClientStack();
        IdentityProvider provider = client.Initialize(standIn.Url, standIn.Server.Ca.Fingerprint);
        await client.LoginAsync(provider, standIn.Url, "bob", "secret-b");
        ClaimsToken first = client.Tokens.ClaimsToken;
        string firstEntitlement = client.Tokens.GetEntitlementToken("Site A").TokenInfo.TokenId;
        var logic = new ControllerLogic(standIn.Url, provider, client.Api, new UserActionLifeCycleLogic(), client.Tokens, client.Certificates, new NotSuspended(), 3600);

        // The fixture's claims token lives 4 seconds, so this loop runs ProcessAsync about every
        // 200 ms until one second after the first token expires, roughly 25 passes.
        while (DateTime.Now < first.Info.ExpirationTime.AddSeconds(1))
        {
            await logic.ProcessAsync(Time.Now);
            await Task.Delay(200);
        }

        // A new claims token id that has not expired and a new Site A entitlement id show that the
        // logic refreshed both before the old ones ran out.
        Assert.NotEqual(first.Info.TokenId, client.Tokens.ClaimsToken.Info.TokenId);
        Assert.True(client.Tokens.ClaimsToken.Info.ExpirationTime > DateTime.Now);
        Assert.NotEqual(firstEntitlement, client.Tokens.GetEntitlementToken("Site A").TokenInfo.TokenId);

        logic.Dispose();
        var afterLogout = new ControllerFetcher(new RestFetcher(standIn.Url.Url, standIn.Server.Ca.CertificatePem), "127.0.0.1");
        Assert.Throws<HttpUnauthorizedException>(() => afterLogout.RefreshClaimsToken(client.Tokens.ClaimsToken));
        afterLogout.Dispose();
    }

    [Fact]
    public void PinnedFetcherRefusesServerOfAnotherCaAndMapsStatusCodes()
    {
        // A second, unrelated certificate authority in its own folder provides the wrong pin.
        string otherFolder = Directory.CreateTempSubdirectory("other-ca-").FullName;
        string otherCa = new CertificateAuthority(otherFolder).CertificatePem;
        var url = new Uri($"https://127.0.0.1:{standIn.Server.Port}/");

        using var foreign = new RestFetcher(url, otherCa);
        // Pinning another CA makes the request fail with InvalidCa set; a PEM that cannot be
        // parsed is refused already in the constructor.
        var refused = Assert.Throws<CertificateInvalidException>(() => foreign.Fetch<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0));
        Assert.True(refused.InvalidCa);
        Assert.True(Assert.Throws<CertificateInvalidException>(() => new RestFetcher(url, "not a certificate")).InvalidCa);

        using var pinned = new RestFetcher(url, standIn.Server.Ca.CertificatePem);
        // With the right pin the server is reached, and HTTP statuses come back as typed
        // exceptions that carry the body: not-found for an unknown provider, and unauthorized for
        // a login that gives only a provider name.
        var notFound = Assert.Throws<HttpNotFoundException>(() => pinned.Fetch<ProviderNameObject, object>("GET:/identity-providers/nobody", null, null, 0));
        Assert.Contains("No such identity provider", notFound.Body);
        Assert.Throws<HttpUnauthorizedException>(() => pinned.Fetch<object, LoginContract>("POST:/authentication/", new LoginContract { ProviderName = "local" }, null, 0));
        Directory.Delete(otherFolder, true);
    }

    /// <summary>
    /// A site status that never reports suspension.
    /// </summary>
    private class NotSuspended : ISiteStatusProvider
    {
        public bool Suspended => false;
    }
}

/// <summary>
/// The client objects a session joins for one controller, over a fresh data folder.
/// </summary>
internal sealed class ClientStack : IDisposable
{
    /// <summary>
    /// Each stack gets a fresh folder, which Dispose removes.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("client-").FullName;

    /// <summary>
    /// Objects are built in dependency order: storage, then tokens, then certificates over both,
    /// then the API over those and a fixed device identity, and last the login API over the API.
    /// </summary>
    public ClientStack()
    {
        Storage = new SecureStorage(Folder);
        Tokens = new TokenProvider();
        Certificates = new CertificateProvider(Storage, Tokens);
        Api = new ControllerApi(Storage, Tokens, Certificates, new DeviceInfo { DeviceId = "test-device", Platform = "linux" });
        LoginApi = new ControllerLoginApi(Api, Certificates, Storage, Tokens, false);
    }

    public SecureStorage Storage { get; }

    public TokenProvider Tokens { get; }

    public CertificateProvider Certificates { get; }

    public ControllerApi Api { get; }

    public ControllerLoginApi LoginApi { get; }

    public IdentityProvider Initialize(ControllerUrl url, string caFingerprint)
    {
        // The provider name is always "local", the fixture's credentials provider.
        LoginApi.InitializeController(url, caFingerprint, "local", null, out IdentityProvider provider, out _, out _);
        return provider;
    }

    /// <summary>
    /// The provider is cast to CredentialsProvider, so only credentials providers can log in
    /// through this helper.
    /// </summary>
    public Task LoginAsync(IdentityProvider provider, ControllerUrl url, string username, string password)
    {
        ((CredentialsProvider)provider).SetCredentials(username, new SecureBytes(password));
        return LoginApi.LoginAsync(new LoginData(provider, url), new AuthenticationDisplayMessages());
    }

    public void Dispose()
    {
        // The API is disposed before the folder that holds its storage is deleted.
        Api.Dispose();
        Directory.Delete(Folder, true);
    }
}
