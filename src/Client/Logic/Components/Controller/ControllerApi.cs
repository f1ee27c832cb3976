using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The controller calls of one session: joins the ControllerFetcher (over a RestFetcher pinned to the controller CA)
/// with the token provider, the certificate provider and secure storage. Results are kept in the providers.
/// </summary>
public class ControllerApi : IControllerApi, IVpnCertificateFetcher, IDisposable
{
    private const int OnBoardingOtpExtraTimeoutSeconds = 30;

    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly DeviceInfo _deviceInfo;
    private readonly DeviceClaimsTokenConsumer _deviceClaimsTokenConsumer;
    private ControllerFetcher _fetcher;
    private ControllerUrl _controllerUrl;
    private string _caCertificate;
    private string _onBoardingCookie;

    /// <param name="deviceClaimsTokenConsumer">Source of the device claims sent with authorizations; may be null.</param>
    public ControllerApi(ISecureStorage secureStorage, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
        DeviceInfo deviceInfo, DeviceClaimsTokenConsumer deviceClaimsTokenConsumer = null)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _deviceInfo = deviceInfo;
        _deviceClaimsTokenConsumer = deviceClaimsTokenConsumer;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl => _controllerUrl;

    /// <summary>
    /// The pinned fetcher, for the calls that later steps make directly (OTP, scripts, logs).
    /// </summary>
    public ControllerFetcher Fetcher => _fetcher ?? throw new InvalidOperationException("The controller API is not initialized.");

    /// <exception cref="CertificateInvalidException">With InvalidCa when the CA cannot be used.</exception>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        DisposeFetcher();
        var restFetcher = new RestFetcher(controllerUrl.Url, caCertificate ?? throw new CertificateInvalidException(true));
        _fetcher = new ControllerFetcher(restFetcher, controllerUrl.Url.Host);
        _fetcher.Connect();
        _controllerUrl = controllerUrl;
        _caCertificate = caCertificate;
        Log.Debug($"Controller API initialized for '{controllerUrl}'.");
    }

    /// <summary>
    /// The one request without pinning: the CA certificate the controller presents.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        var unpinned = new ControllerFetcher(new RestFetcher(controllerUrl.Url, null), controllerUrl.Url.Host);
        try
        {
            return unpinned.GetCaCertificate();
        }
        finally
        {
            unpinned.Dispose();
        }
    }

    public string GetNextCaCertificate()
    {
        return Fetcher.GetNextCaCertificate(RequireClaimsToken());
    }

    /// <summary>
    /// Switches to the next CA kept in secure storage (it becomes the controller's CA); false when there is none
    /// or it cannot be used.
    /// </summary>
    public bool MigrateNextCaCertificate()
    {
        string host = _controllerUrl?.Url.Host;
        string nextCa = host == null ? null : _secureStorage.FetchNextCaCertificate(host);
        if (string.IsNullOrEmpty(nextCa))
        {
            Log.Info("No next CA certificate to migrate to.");
            return false;
        }

        try
        {
            Initialize(_controllerUrl, nextCa);
        }
        catch (CertificateInvalidException)
        {
            Log.Warn("The next CA certificate cannot be used.");
            return false;
        }

        _secureStorage.StoreCaCertificate(host, nextCa);
        _secureStorage.RemoveNextCaCertificate(host);
        _certificateProvider.CaCertificate = nextCa;
        Log.Info($"Migrated to the next CA certificate of '{host}'.");
        return true;
    }

    /// <summary>
    /// The first successful pinned request also keeps the CA in secure storage (its fingerprint was checked before).
    /// </summary>
    public ProviderNameObject FetchIdentityProviderByName(string name)
    {
        ProviderNameObject provider = Fetcher.GetProviderByName(name);
        string host = _controllerUrl.Url.Host;
        if (provider != null && string.IsNullOrEmpty(_secureStorage.FetchCaCertificate(host, false)))
        {
            _secureStorage.StoreCaCertificate(host, _caCertificate);
        }

        return provider;
    }

    public Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider)
    {
        return Task.Run(() =>
        {
            ClaimsToken current = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
            AuthenticationData data = Fetcher.GetClaimsToken(identityProvider, _deviceInfo, current, _onBoardingCookie);
            return KeepAuthentication(data);
        });
    }

    public Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed onBoardingOtpSeed, string otp, Func<bool> isCanceled)
    {
        void ThrowIfCanceled()
        {
            if (isCanceled?.Invoke() == true)
            {
                throw new OtpCanceledException();
            }
        }

        return Task.Run(() =>
        {
            ThrowIfCanceled();
            AuthenticationData data;
            try
            {
                int timeout = OnBoardingOtpExtraTimeoutSeconds + (onBoardingOtpSeed?.Timeout ?? 0);
                data = Fetcher.OnBoardWithOtp(identityProvider, null, _deviceInfo, otp, onBoardingOtpSeed?.State, timeout);
            }
            catch (HttpUnauthorizedException)
            {
                throw new ErrorMessageException(DisplayMessages.InvalidOtp);
            }

            // An answer that arrives after the cancel (a push approved late) is dropped.
            ThrowIfCanceled();
            return KeepAuthentication(data);
        });
    }

    private PostAuthenticationResponse KeepAuthentication(AuthenticationData data)
    {
        if (!string.IsNullOrEmpty(data.OnBoardingCookie))
        {
            _onBoardingCookie = data.OnBoardingCookie;
        }

        _tokenProvider.UpdateAuthenticationData(data);
        return new PostAuthenticationResponse(data);
    }

    /// <summary>
    /// A claims token the controller refuses (or none) throws InvalidClaimsTokenException.
    /// </summary>
    public AuthorizationData UpdateEntitlementTokens()
    {
        ClaimsToken claimsToken = _tokenProvider.ClaimsToken ?? throw new InvalidClaimsTokenException("There is no claims token.");
        AuthorizationData data;
        try
        {
            data = Fetcher.Authorize(claimsToken, _deviceClaimsTokenConsumer?.DeviceClaimsToken);
        }
        catch (HttpUnauthorizedException e)
        {
            throw new InvalidClaimsTokenException(e.Message);
        }

        _tokenProvider.AuthorizationData = data;
        return data;
    }

    /// <summary>
    /// Collects the device claims again and re-authorizes with them; false when they did not change.
    /// </summary>
    public bool UpdateDeviceClaims()
    {
        if (_deviceClaimsTokenConsumer?.Collect() != true)
        {
            return false;
        }

        UpdateEntitlementTokens();
        return true;
    }

    public void RefreshClaimsToken()
    {
        _tokenProvider.ClaimsToken = Fetcher.RefreshClaimsToken(RequireClaimsToken());
    }

    /// <summary>
    /// Uses the stored VPN certificate of this user, or has a new key signed when there is none or it has expired.
    /// </summary>
    public bool UpdateVpnCertificate()
    {
        string storageName = ControllerCertificate.CreateCertificateStorageName(_controllerUrl, RequireClaimsToken().Info.DistinguishedName);
        if (IsExpired(_secureStorage.FetchClientCertificate(storageName)))
        {
            Log.Info("The stored VPN certificate has expired.");
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        }

        return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, storageName);
    }

    private static bool IsExpired(string pkcs12)
    {
        if (string.IsNullOrEmpty(pkcs12))
        {
            return false;
        }

        try
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pkcs12), null);
            return certificate.NotAfter < DateTime.Now;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return true;
        }
    }

    public string SignVpnCertificate(string publicKey)
    {
        return Fetcher.SignVpnCertificate(RequireClaimsToken(), publicKey);
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider)
    {
        return Fetcher.InitializeOnBoardingOtpSeed(identityProvider, _deviceInfo);
    }

    public void Logout()
    {
        ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
        if (IsInitialized && claimsToken != null)
        {
            _fetcher.Logout(claimsToken);
        }
    }

    public void CleanUp()
    {
        DisposeFetcher();
    }

    public void Dispose()
    {
        DisposeFetcher();
    }

    private void DisposeFetcher()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    private ClaimsToken RequireClaimsToken()
    {
        return _tokenProvider.ClaimsToken ?? throw new InvalidClaimsTokenException("There is no claims token.");
    }
}
