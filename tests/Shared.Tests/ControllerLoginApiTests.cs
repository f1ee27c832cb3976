/*
 * Drives ControllerLoginApi.LoginAsync with a fake IControllerApi whose authentication and
 * authorization steps are delegates that each test replaces. Each test checks which
 * ErrorMessageException message, and for licensing which code, reaches the user. The constructor
 * builds a real certificate authority and secure storage in a temp folder and initializes the
 * controller with that authority's SHA-256 thumbprint, so the pin matches. It then sets
 * credentials and makes the default Authenticate store a claims token, so a test can see whether a
 * later failure clears it. Dispose removes the folder.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Threading.Tasks;
using Servers;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Http.Exceptions;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace Shared.Tests;

/// <summary>
/// ControllerLoginApi's mapping of controller failures to what the user sees, with a fake IControllerApi.
/// </summary>
public sealed class ControllerLoginApiTests : IDisposable
{
    private static readonly ControllerUrl Url = new("controller.test");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp folder and
    /// storage.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("login-api-").FullName;
    private readonly FakeControllerApi _api;
    private readonly TokenProvider _tokens = new();
    private readonly ControllerLoginApi _loginApi;
    private readonly IdentityProvider _provider;

    public ControllerLoginApiTests()
    {
        // The fake returns this same PEM from GetCaCertificate, so the thumbprint given to
        // InitializeController matches and initialization succeeds.
        string ca = new CertificateAuthority(_folder).CertificatePem;
        var storage = new SecureStorage(_folder);
        _api = new FakeControllerApi(ca);
        _loginApi = new ControllerLoginApi(_api, new CertificateProvider(storage, _tokens), storage, _tokens, false);
        // The fake's FetchIdentityProviderByName answers any name, including "local", with a
        // credentials provider, which is why the cast on the next line holds.
        _loginApi.InitializeController(Url, ca.GetSha256ThumbprintLower(), "local", null, out _provider, out _, out _);
        ((CredentialsProvider)_provider).SetCredentials("alice", new SecureBytes("secret"));
        _api.Authenticate = () =>
        {
            // Builds a three-part token whose payload holds a jti of "c1" and whose signature part
            // is empty, so a claims token exists before authorization runs.
            _tokens.ClaimsToken = TokenParser.ParseClaimsToken($"e30.{Base64Url.EncodeToString("{\"jti\":\"c1\"}"u8)}.");
            return new PostAuthenticationResponse(null);
        };
    }

    private Task LoginAsync() => _loginApi.LoginAsync(new LoginData(_provider, Url), new AuthenticationDisplayMessages());

    [Fact]
    public async Task LicenseLimitGivesLicenseErrorAndClearsTokens()
    {
        // Authorization fails after Authenticate has already set the claims token.
        _api.Authorize = () => throw new HttpLicenseException("limit reached");

        var error = await Assert.ThrowsAsync<ErrorMessageException>(LoginAsync);

        // The license failure must give the license message with code 402 and must also clear the
        // claims token that authentication set.
        Assert.Equal((DisplayMessages.LicenseError, 402), (error.Message, error.ErrorMessage.Code));
        Assert.Null(_tokens.ClaimsToken);
    }

    [Fact]
    public async Task OnBoardingFailureAndIncompatibleApiGiveTheirMessages()
    {
        // A precondition-failed body with otpRequired false is expected to give the on-boarding
        // failure message.
        _api.Authenticate = () => throw new HttpPreconditionFailedException("""{"otpRequired":false,"message":"blocked"}""");
        Assert.Equal(DisplayMessages.OnBoardingFailedError, (await Assert.ThrowsAsync<ErrorMessageException>(LoginAsync)).Message);

        // A not-acceptable answer is expected to give the API-incompatible message.
        _api.Authenticate = () => throw new HttpNotAcceptableException("""{"message":"API 1 is too old"}""");
        Assert.Equal(DisplayMessages.ApiIncompatibleError, (await Assert.ThrowsAsync<ErrorMessageException>(LoginAsync)).Message);
    }

    [Fact]
    public async Task NoEntitlementGivesItsMessage()
    {
        // Authorization succeeds but returns an empty token list, which must give the
        // no-entitlement message.
        _api.Authorize = () => new AuthorizationData([], null, null, null);

        Assert.Equal(DisplayMessages.NoEntitlementToken, (await Assert.ThrowsAsync<ErrorMessageException>(LoginAsync)).Message);
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    private sealed class FakeControllerApi(string caCertificate) : IControllerApi
    {
        /// <summary>
        /// By default authentication succeeds without setting a claims token; the constructor
        /// replaces this delegate.
        /// </summary>
        public Func<PostAuthenticationResponse> Authenticate { get; set; } = () => new PostAuthenticationResponse(null);

        /// <summary>
        /// Authorization throws by default, so a test that reaches it without setting Authorize
        /// fails.
        /// </summary>
        public Func<AuthorizationData> Authorize { get; set; } = () => throw new InvalidOperationException("not expected");

        public bool IsInitialized => true;

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
        }

        public bool MigrateNextCaCertificate() => false;

        public ProviderNameObject FetchIdentityProviderByName(string name) => new() { Name = name, Type = ProviderNameObject.TypeCredentials };

        /// <summary>
        /// The method is async with no await, so an exception from the delegate is stored in the
        /// returned task instead of being thrown from the call itself.
        /// </summary>
        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider) => Authenticate();

        /// <summary>
        /// Members the tested paths should not reach throw InvalidOperationException, so any
        /// unexpected call shows up as a test failure.
        /// </summary>
        public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed onBoardingOtpSeed, string otp, Func<bool> isCanceled) =>
            throw new InvalidOperationException("not expected");

        public AuthorizationData UpdateEntitlementTokens() => Authorize();

        public bool UpdateVpnCertificate() => true;

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider) => throw new InvalidOperationException("not expected");

        public void CleanUp()
        {
        }

        public string GetCaCertificate(ControllerUrl controllerUrl) => caCertificate;

        /// <summary>
        /// Returns no next CA certificate, which agrees with MigrateNextCaCertificate returning
        /// false.
        /// </summary>
        public string GetNextCaCertificate() => null;
    }
}
