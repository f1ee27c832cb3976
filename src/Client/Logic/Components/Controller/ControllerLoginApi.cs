using OperatingSystem = System.OperatingSystem;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

using static Shared.Client.Resources.DisplayMessages;
using static System.Text.Json.JsonElement;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Login-only API for the controller.
    /// Contains login-related functionality, such as login, pre-login, and related operations.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi, IDisposable
    {
        private IControllerApi controllerApi;

        private ICertificateProvider certificateProvider;
        private ISecureStorage secureStorage;

        private ITokenProvider tokenProvider;

        /// <summary>
        /// This indicates that the CA certificate shall be installed in system certificate storage.
        /// Otherwise it can be installed into certificate pinning storage.
        /// </summary>
        private bool requireCaCertificateInSystemStorage;

        private ControllerUrl _controllerUrl;
        private IdentityProvider _identityProvider;
        private readonly TimeSpan _dnsResponseTimeout;

        public ControllerLoginApi(
            IControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage)
        {
            this.controllerApi = controllerApi;
            this.certificateProvider = certificateProvider;
            this.secureStorage = secureStorage;
            this.tokenProvider = tokenProvider;
            this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
            // This one timeout is shared by the desktop DNS query and the mobile resolver
            // cancellation.
            this._dnsResponseTimeout = TimeSpan.FromSeconds(2);
        }

        public event Action OnCollectiveFailoverTriggered;

        private void CleanLoginTokens()
        {
            tokenProvider.ClaimsToken = null;
            tokenProvider.AuthorizationData = null;
            certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false, only the controller URL is required. With true, the identity
        /// provider is required as well. Both failures throw InvalidOperationException without a
        /// message.
        /// </summary>
        private void EnsureOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Check if the controller has been initialized.
        /// </summary>
        public bool IsControllerInitialized()
        {
            // This also requires the HTTP layer to have been initialized with a CA certificate,
            // not just the URL and provider to be set.
            return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
        }

        /// <summary>
        /// Set the controller and retrieve the CA certificate.
        /// This triggers a request to the controller without SSL pinning in order to get its CA certificate.
        /// </summary>
        /// <param name="controllerUrl">Controller url used during login.</param>
        /// <param name="caFingerprint">
        /// Fingerprint of the CA certificate used by the controller obtained from the controller URL fragment.
        /// This can be <c>null</c> if no fingerprint was found in the URL.
        /// </param>
        /// <param name="identityProviderName">
        /// Name of the identity provider to be used during login.
        /// </param>
        /// <param name="nextCaFingerprint">The fingerprint of the next CA certificate to be used after the current CA is going to expire.</param>
        /// <param name="identityProvider">The identity provider of the controller.</param>
        /// <param name="newCertificate">The newly retrieved CA certificate.</param>
        /// <param name="newCertificateFingerprint">
        /// This is a fingerprint of the retrieved CA certificate from the controller.
        /// This is an upper case HEX.
        /// The values are separated by '-'.
        /// </param>
        /// <exception cref="ErrorMessageException">In case the certificate was rejected.</exception>
        /// <exception cref="IOErrorMessageException">In case of network error.</exception>
        /// <exception cref="ApiVersionIncompatibleException">If the API version was incompatible.</exception>
        public void InitializeController(
            ControllerUrl controllerUrl,
            string caFingerprint,
            string identityProviderName,
            string nextCaFingerprint,
            out IdentityProvider identityProvider,
            out string newCertificate,
            out string newCertificateFingerprint)
        {
            // Stays null unless a retrieved certificate matched one of the given fingerprints.
            newCertificateFingerprint = null;

            // Configure the transport and retrieve the controller CA certificate
            SetNewController(controllerUrl, out newCertificate);

            // A null or empty certificate skips the fingerprint check. SetNewController returns
            // null after switching to the next CA, so that path reaches the identity provider
            // lookup unchecked here.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                // A newly retrieved certificate with nothing to compare it against is rejected
                // rather than accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint))
                {
                    Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(InvalidCertificateError);
                }

                // Check the CA fingerprints from the spec
                string controllerFingerprint = newCertificate.GetSha256ThumbprintLower();
                if (!CheckFingerprints(controllerFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
                {
                    // If the CA fingerprint doesn't match the URL fragment
                    // then the communication with the controller is terminated.
                    newCertificateFingerprint = null;
                    Log.Warn($"CA fingerprint does not match the one from the URL. " +
                        $"URL: {caFingerprint}, Controller: {controllerFingerprint}\n" +
                        $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // _identityProvider is assigned only after the lookup succeeds. A failed lookup leaves
            // the previous provider in place.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");
            // if the identity provider is valid
            // the login is also valid
            _identityProvider = identityProvider;
        }

        /// <summary>
        /// Returns true when the controller's fingerprint matches either the current or the next
        /// fingerprint, comparing without regard to case. The current one is checked first. On a
        /// miss, matchingFingerprint still holds nextCaFingerprint, so the caller must discard it
        /// when false is returned.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
        {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
            {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;
            // A null or empty next fingerprint never counts as a match, even against an empty
            // controller fingerprint.
            return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// This triggers a request to the controller without SSL pinning in order to get the new CA certificate and store it.
        /// </summary>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // The URL is stored before any request. If retrieval throws, it still points at the
            // new controller, and EnsureOperationValid() without checkAll passes.
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                // This triggers a request to the controller without SSL pinning in order to get its CA certificate.
                newCertificate = certificateProvider.RetrieveCaCertificate(controllerUrl, controllerApi, secureStorage, requireCaCertificateInSystemStorage);
                try
                {
                    // Reinitialize the underlying http layer with the new CA certificate
                    controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException e)
                {
                    // Client can have the next CA even before it is used
                    newCertificate = null;
                    // Only an invalid CA can be recovered, by moving to the next CA. Any other
                    // certificate error, or a failed migration, rejects the controller. After a
                    // migration, newCertificate stays null so the caller skips its fingerprint
                    // check.
                    if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                    {
                        throw new ErrorMessageException(InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. " +
                             $"Details: {e.Message}]");
                throw new ErrorMessageException(ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                // This catches certificate errors from RetrieveCaCertificate itself. The nested
                // catch above only covers Initialize.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // A status below 500 means the host answered but refused the request, so it is
                // reported as not being a controller. 500 and above is treated as a server fault.
                if (e.StatusCode < (int)HttpStatusCode.InternalServerError)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                // Kept as IOErrorMessageException so callers can tell a network failure apart from
                // a rejected controller.
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Fetch the provider after retrieving the CA certificate.
        /// </summary>
        /// <param name="identityProviderName">
        /// Name of the identity provider to be used during login.
        /// </param>
        /// <exception cref="ErrorMessageException">An error message exception.</exception>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            /* we need identity provider first to know
             * eligible 2fa options.
             */

            try
            {
                /* The server's default behavior is to look up
                 * the database IdentityProvider table and to find matching
                 * global ldap server found on controller appliance.
                 * Ldap servers with domains are grouped with their (unique) domain.
                 */
                // This makes a request to the controller. The CA should be stored if the controller is accessed via URL.
                ProviderNameObject res = controllerApi.FetchIdentityProviderByName(identityProviderName);
                // A null lookup result means the name is unknown to the controller.
                if (res == null)
                {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(res);
            }
            catch (HttpException e)
            {
                if (e.StatusCode < (int)HttpStatusCode.InternalServerError)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(InternalError);
            }
        }

        /// <summary>
        /// Login + token exchange.
        ///
        /// First, using the identity provider specified in the login data.
        /// Then the entitlement token is updated.
        /// Last vpn certificate is updated.
        /// </summary>
        /// <param name="loginData">
        /// Login data used in the login process.
        /// </param>
        /// <param name="displayMessages">
        /// Authentication message.
        /// </param>
        /// <exception cref="ErrorMessageException">General login exception.</exception>
        /// <exception cref="OnBoardingOtpException">In the case an OTP is needed for on-boarding.</exception>
        /// <exception cref="ApiVersionIncompatibleException">In case of incompatible API version.</exception>
        /// <remarks>This method may perform blocking I/O operations.</remarks>
        public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here. The provider from the login data then replaces any
            // provider set by InitializeController, and it must be non-null because its Name is
            // read next.
            EnsureOperationValid();
            _identityProvider = loginData.IdentityProvider;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");
            try
            {
                // The order matters. Entitlement retrieval can fail with
                // InvalidClaimsTokenException, so it runs only after the claims token exists. The
                // VPN certificate comes last.
                await LoginControllerAsync(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // Every mapped failure clears the claims token, authorization data and
                // certificate-provider tokens, so a partial login leaves no tokens behind.
                CleanLoginTokens();
                throw new ErrorMessageException(NoEntitlementToken);
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                    $"Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(ApiIncompatibleError);
            }
            catch (OnBoardingOtpException)
            {
                // The caller is expected to follow up with LoginWithOnBoardingOtpAsync.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Login + token exchange.
        ///
        /// First, using the identity provider specified in the login data with on-boarding OTP.
        /// Then the entitlement token is updated.
        /// Last vpn certificate is updated.
        /// This method is called after another call to <see cref="LoginAsync"/> has failed with <see cref="OnBoardingOtpException"/>.
        /// </summary>
        /// <param name="loginData">
        /// Login data used in the login process.
        /// </param>
        /// <param name="otp">
        /// The other token needed for on-boarding two factor authentication.
        /// </param>
        /// <param name="isCanceled">
        /// A function that is used to indicate if the ongoing operation should be cancelled.
        /// </param>
        /// <exception cref="ErrorMessageException">General login exception.</exception>
        /// <remarks>This method may perform blocking I/O operations.</remarks>
        public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
        {
            // Unlike LoginAsync, this needs both the URL and the provider. The provider comes from
            // the field set by the earlier LoginAsync, not from loginData.
            EnsureOperationValid(true);
            try
            {
                var response = await controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
                // The OTP response may be null, and then no password warning is added.
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException)
            {
                // For SAML the exception passes through unchanged. Other providers get the generic
                // no-entitlement message.
                if (loginData.IdentityProvider is SamlProvider)
                {
                    throw; // This will be handled in the IdpCommunication class
                }

                throw new ErrorMessageException(NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. " +
                    $"Details: {e.Message}]");
                // Transport, certificate, HTTP and parsing failures raise the failover event
                // before being mapped to a display message.
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Retrieves the identity provider configuration, which is
        /// configured on the appliance side.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns>Pre login check response.</returns>
        /// <exception cref="IOErrorMessageException">Forwarded from underlying http client.</exception>
        /// <exception cref="ErrorMessageException">Forwarded from underlying http client.</exception>
        public ProviderNameObject GetProviderDetails(string providerName)
        {
            try
            {
                Log.Info("Fetching provider details for '" + providerName + "'.");
                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (CertificateInvalidException caIsInvalidException)
            {
                // The next CA is active only if this exception is thrown. This can happen on an initialized login array,
                // for example after the user started the client and directly switched controller with the Organization pop-up.
                if (!caIsInvalidException.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    // Reached when the error is not about the CA, or when the next CA could not be
                    // migrated. Otherwise the lookup is retried once below. That retry sits inside
                    // this catch block, so a second failure is not mapped by the handlers that
                    // follow.
                    throw new IOErrorMessageException(caIsInvalidException.Message);
                }

                // Repeating if the next CA has been set.
                return controllerApi.FetchIdentityProviderByName(providerName);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                         $"Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(InternalError);
            }
        }

        /// <summary>
        /// Update claims token.
        /// If the server use a three party CA (SSL termination proxy),
        /// no token has to be provided if not already set.
        /// </summary>
        /// <exception cref="ErrorMessageException">General login exception.</exception>
        /// <exception cref="OnBoardingOtpException">In the case an OTP is needed for on-boarding.</exception>
        /// <exception cref="ApiVersionIncompatibleException">In case of incompatible API version.</exception>
        private async Task LoginControllerAsync([NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");
            // Make sure that we provide a nullified token string right here!
            certificateProvider.CleanLoginTokens();
            PostAuthenticationResponse response;
            try
            {
                response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                // A null response is turned into ArgumentNullException. Being an
                // ArgumentException, it lands in the handler below, which raises failover and asks
                // the user to contact the administrator.
                if(response == null)
                {
                    throw new ArgumentNullException(nameof(response));
                }
                AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
            }
            catch (CertificateInvalidException certInvalidException)
            {
                // The next CA is active only if this exception is thrown. This can happen on an initialized login array,
                // for example after the user started the client and directly switched controller with the Organization pop-up.
                if (!certInvalidException.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw;
                }

                // This retry runs inside a catch block, so its exceptions are not handled by the
                // sibling catch clauses and leave the method unmapped.
                var convertedResponse = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
                AddPasswordWarningUserActionIfNeeded(loginData, convertedResponse.PasswordWarning);
            }
            catch (HttpSeeOtherException)
            {
                // Kept ahead of the broader HTTP handlers so a see-other response reaches the
                // caller as is.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                // LoginAsync turns this into the API-incompatible message after clearing tokens.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                // This discards the token of the provider taken from loginData in LoginAsync.
                _identityProvider.DiscardToken(true);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException ex)
            {
                // The precondition-failed body tells apart a required on-boarding OTP from an
                // outright on-boarding failure. The username and OTP message are carried to the
                // caller for the OTP prompt.
                var res = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
                if (res.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = res.OtpMessage,
                        Username = res.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + res.Message);
                throw new ErrorMessageException(OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. " +
                         $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                // Unlike the transport and server errors, a cryptographic failure does not raise
                // failover.
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// A null warning adds nothing, so callers may pass a missing field directly.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning)
        {
            if (passwordWarning != null)
            {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        private void RetrieveEntitlementToken(LoginData loginData)
        {
            EnsureOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                AuthorizationData authorizationData = controllerApi.UpdateEntitlementTokens();
                // An empty token list counts as no entitlement. LoginAsync maps that to its own
                // message, and the SAML OTP path rethrows it.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                                 $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException e)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                OnCollectiveFailoverTriggered?.Invoke();
                // The HTTP status code is kept on the exception alongside the license message.
                throw new ErrorMessageException(LicenseError, e.StatusCode);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                                 $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                // An invalid claims token does not raise failover, because the controller was
                // reachable.
                throw new ErrorMessageException(InvalidClaimsToken);
            }
        }

        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                // The message of the day is shown full screen and keyed by the controller host.
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }
            
            // When the controller sends no client settings, this becomes null and replaces any
            // earlier value.
            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        private void UpdateVpnToken()
        {
            EnsureOperationValid(true);
            try
            {
                Log.Info("Updating vpn certificate.");
                // A false result fails the whole login even though the claims and entitlement
                // tokens were already retrieved. LoginAsync then clears them.
                if (controllerApi.UpdateVpnCertificate())
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(LoginFailed);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                                 $" Reason: {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                                 $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                OnCollectiveFailoverTriggered?.Invoke();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Before login, to validate control mechanism
        /// initialize otp provider on the controller.
        /// </summary>
        /// <returns>On-boarding OTP seed.</returns>
        /// <remarks>This method may perform blocking I/O operations.</remarks>
        public Shared.Client.Logic.Components.UserAction.Types.Otp.IOtpSeed InitializeOnBoardingOtpSeed()
            => controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);

        /// <summary>
        /// Mobile platforms use the platform resolver through Dns. Other platforms query with
        /// DnsClient.
        /// </summary>
        private static bool IsMobile
            => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();
        /// <summary>
        /// Performs a DNS lookup for the controller URL to check if the host is responsive.
        /// Returns true if DNS resolves within the DNS response timeout, false otherwise.
        /// Only checks DNS resolution, ignores status code.
        /// </summary>
        public async Task<bool> IsDnsResponsive()
        {
            if (IsMobile)
            {
                return await HandleMobileIsDnsResponsive();
            }
            else
            {
                try
                {
                    var client = new LookupClient();
                    // There is no null check on the URL here. A missing controller URL throws
                    // inside the try, and the method reports false.
                    var question = new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN);
                    // Caching is off so an earlier answer cannot hide a resolver that no longer
                    // responds. Any answer within the timeout counts, even one with an error code
                    // or no records. Only a timeout or transport failure gives false.
                    await client.QueryAsync(
                        question,
                        new DnsQueryAndServerOptions { UseCache = false, Timeout = _dnsResponseTimeout });
                    
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Debug($"DNS lookup failed: {ex.Message}");
                    return false;
                }
            }
        }
        private async Task<bool> HandleMobileIsDnsResponsive()
        {
            string host = _controllerUrl?.Url?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            try
            {
                // The token cancels after the same timeout, 2 seconds. The resulting cancellation
                // is caught below and reported as false.
                using var cts = new CancellationTokenSource(_dnsResponseTimeout);
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
                // Resolving to no addresses counts as unresponsive.
                return addresses != null && addresses.Length > 0;
            }
            catch (Exception ex)
            {
                Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Cleanup method.
        /// </summary>
        public void CleanUp()
        {
            // Tokens are cleared before the URL and provider are dropped. After this, every login
            // method throws until InitializeController is called again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            controllerApi.CleanUp();
        }

        /// <summary>
        /// Disposing only runs CleanUp.
        /// </summary>
        public void Dispose()
        {
            CleanUp();
        }
    }
}
