/*
 * Runs one controller processing pass and the token bookkeeping that decides which token step
 * comes next. ScheduleTokenUpdates turns the token provider's validities into the shared
 * _tokenUpdateStatus field, and the step methods below set or reset that field as they succeed or
 * fail. For this reason the order in InternalProcessAsync matters: validity is recomputed before
 * scheduling, and the refresh, update and entitlement steps follow in that order. The step methods
 * catch specific HTTP and token exceptions and turn them into a fallback status or a logout event,
 * rather than letting them end the pass.
 */
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic : IDisposable
{
    /// <summary>
    /// One pass over the controller steps, in order: initialize, refresh or update the claims token, entitlement
    /// tokens, VPN certificate, next CA certificate, device claims. Each step runs only when its Should* check
    /// allows it; a step that throws ends the pass (ProcessAsync retries later).
    /// </summary>
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            Log.Info($"Initializing the controller API for '{_controllerUrl}'.");
            // Runs first so that every later call in the pass goes through an API set up for this
            // controller address and the provider's current CA certificate.
            _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
        }

        // Because of the short-circuit, MigrateNextCaCertificate is called only while a NextCaCert
        // update is forced. The flag is cleared only when migration returns true, so a false
        // result leaves it set and the migration is tried again on the next pass.
        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert && _controllerApi.MigrateNextCaCertificate())
        {
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        }

        // The property pattern is false when _identityProvider is null, so this step is skipped
        // without a provider.
        if (_identityProvider is { RequireUiAction: true })
        {
            InitializeProviderHandler();
        }

        // Validity must be recomputed for currentTime before ScheduleTokenUpdates reads
        // ClaimsTokenValidity and EntitlementTokensValidity.
        _tokenProvider.UpdateValidity(currentTime);
        ScheduleTokenUpdates();

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            Log.Info("The claims token has to be renewed by the user.");
            await InitiateTokenRenewalAsync();
        }

        if (ShouldRefreshClaimsToken())
        {
            RefreshClaimsToken();
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync();
        }

        if (ShouldUpdateEntitlementToken())
        {
            UpdateEntitlementTokens();
        }

        if (ShouldUpdateVpnCertificate())
        {
            Log.Info("Updating the VPN certificate.");
            _controllerApi.UpdateVpnCertificate();
        }

        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            // The flag is cleared only after RetrieveNextCaCertificate returns. If that call
            // throws, the flag stays set and the check runs again on a later pass.
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The timer is restarted before the send, so the next attempt waits a full interval
            // whether UpdateDeviceClaims returns true, returns false or throws.
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            if (_controllerApi.UpdateDeviceClaims())
            {
                Log.Debug("Device claims sent to the controller.");
            }
        }
    }

    /// <summary>
    /// Turns the token validities into the pending token step, unless one is already pending (a claims token step
    /// may replace a pending entitlement update, which needs a valid claims token).
    /// </summary>
    private void ScheduleTokenUpdates()
    {
        // Scheduling continues only from NoUpdate or UpdateEntitlement. For example, a pending
        // RefreshClaimsToken stays untouched until its own step changes it.
        if (_tokenUpdateStatus is not (TokenUpdateStatus.NoUpdate or TokenUpdateStatus.UpdateEntitlement))
        {
            return;
        }

        // The claims token is checked first: Expired or ExpiringSoon replaces a pending
        // UpdateEntitlement and returns before entitlements are looked at.
        switch (_tokenProvider.ClaimsTokenValidity)
        {
            case TokenValidity.Expired:
                Log.Info("The claims token has expired.");
                UpdateOrRenewClaimsToken();
                return;
            case TokenValidity.ExpiringSoon:
                _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                return;
        }

        // Reached only when the claims token is neither expired nor expiring soon. A pending
        // UpdateEntitlement is kept, and NoUpdate becomes UpdateEntitlement when the entitlements
        // are Expired or ExpiringSoon.
        if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate && _tokenProvider.EntitlementTokensValidity is TokenValidity.Expired or TokenValidity.ExpiringSoon)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    /// <summary>
    /// A refused refresh (the token is no longer accepted) falls back to a new authentication.
    /// </summary>
    private void RefreshClaimsToken()
    {
        Log.Info("Refreshing the claims token.");
        try
        {
            _controllerApi.RefreshClaimsToken();
            // Queues an entitlement update, since the entitlement tokens depend on the claims
            // token that was just refreshed.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
        catch (HttpUnauthorizedException)
        {
            Log.Info("The controller refused to refresh the claims token; authenticating again.");
            UpdateOrRenewClaimsToken();
        }
    }

    private async Task UpdateClaimsTokenAsync()
    {
        Log.Info("Updating the claims token.");
        try
        {
            PostAuthenticationResponse response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider);
            HandleNewClaimsToken(response);
        }
        catch (HttpPreconditionFailedException e)
        {
            // Reads the 412 body as an on-boarding error. A null result, or OtpRequired being
            // false or null, rethrows the original exception with its stack trace.
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (error?.OtpRequired != true)
            {
                throw;
            }

            await HandleLoginMfaAsync(error);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn("The controller no longer accepts the credentials of this session.");
            // Drops the identity provider's token and clears the pending step before OnLogout is
            // raised with LoginFailed.
            _identityProvider.DiscardToken(true);
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LoginFailed));
        }
    }

    private void UpdateEntitlementTokens()
    {
        Log.Info("Updating the entitlement tokens.");
        try
        {
            _controllerApi.UpdateEntitlementTokens();
            // Reset only after the call succeeds. An exception not caught below leaves
            // UpdateEntitlement pending.
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            OnRefreshSelectedProfile?.Invoke();
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn($"The claims token was refused while updating entitlements: {e.Message}");
            // Reset before UpdateOrRenewClaimsToken, so that call starts from NoUpdate rather than
            // from UpdateEntitlement.
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            UpdateOrRenewClaimsToken();
        }
        catch (HttpLicenseException e)
        {
            Log.Warn("The user license limit has been reached on the controller.");
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
            // The response's status code is passed into the ErrorMessage together with
            // LicenseError.
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError, e.StatusCode));
        }
    }
}
