/*
 * Holds the client's CA and VPN certificates and raises an update event on every assignment to
 * either one. The CA certificate comes from secure storage under the controller host. If none is
 * stored, it is fetched from the controller, unless the caller requires a stored one, in which
 * case the call throws. The VPN certificate is reused from storage unless a VPN force-update is
 * pending; otherwise a new key pair is generated, the controller signs its public key, and the
 * combined certificate is stored. It also stores the controller's next CA certificate, builds an
 * SPA config from an entitlement token, and deletes the stored client certificate for the current
 * user.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ITokenProvider _tokenProvider;
    private readonly ISslProvider _sslProvider;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Same as the main constructor, with a new SslProvider for key generation and certificate
    /// assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    private string _caCertificate;
    public string CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            // Fires on every assignment, even when the value is unchanged.
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificate ignores any stored VPN certificate. It goes
    /// back to NoUpdate only after a successful signing.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    private string _vpnCertificate;
    public string VpnCertificate
    {
        get => _vpnCertificate;
        // Only this class assigns it. The event also fires for the null that CleanLoginTokens
        // assigns.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Returns null when the certificate came from storage and the fetched certificate when it came
    /// from the controller, so callers can tell which source was used. The fetched certificate is
    /// only held in memory here and is not stored.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage,
        bool throwIfNotStoredInSystem)
    {
        var certificateFromStorage = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);

        if (!string.IsNullOrEmpty(certificateFromStorage))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = certificateFromStorage;
            return null;
        }

        // A true flag forbids falling back to the controller, so an empty storage result ends the
        // connection attempt with CertificateInvalidException.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);

        return CaCertificate;
    }

    /// <summary>
    /// A 404 from the fetcher means there is no next CA certificate and is only logged; any other
    /// exception reaches the caller. A received certificate is stored under the controller host.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    public void CleanLoginTokens()
    {
        // Only the VPN certificate is cleared; the CA certificate stays.
        VpnCertificate = null;
    }

    /// <summary>
    /// Returns an empty SpaConfig when the site has no SPA key. The name falls back to the site Id
    /// when SpaKeyName is null.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();

        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }

    /// <summary>
    /// Returns true when a VPN certificate is in place, either from storage or newly signed, and
    /// false when signing fails. ClaimsToken must be set, because its Info is read here without a
    /// null check.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
        var vpnCertificateFromStorage = storage.FetchClientCertificate(storageName);

        // A stored certificate is reused only when it is non-empty and no VPN force-update is
        // pending.
        if (!string.IsNullOrEmpty(vpnCertificateFromStorage) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = vpnCertificateFromStorage;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        // The message depends on the in-memory VpnCertificate, not on the storage result. A null
        // value reads as never retrieved; any other value reads as due for renewal.
        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        var keyPair = _sslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // Restores whatever storage returned, which may be null or empty, and raises the
            // update event again.
            VpnCertificate = vpnCertificateFromStorage;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificate);
        // The flag is reset only after success, so a failed signing forces another attempt on the
        // next call.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        // Combines the generated key pair with the controller-signed certificate. The result is
        // written to the injected _secureStorage, not to the storage argument read above.
        VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    /// <summary>
    /// A null reply from the fetcher counts as a signing failure.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name, so
        // nothing is removed.
        if (_tokenProvider.ClaimsToken == null)
        {
            return;
        }
        var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
