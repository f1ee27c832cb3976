/*
 * Drives the client's periodic work against a controller. ProcessAsync is called with the current
 * time, is gated by a retry timer, and delegates to InternalProcessAsync; the exceptions it
 * catches become log entries, CA certificate switching, failover events or an
 * ApiVersionIncompatibleException. The private _tokenUpdateStatus field acts as a state machine
 * for claims and entitlement tokens. MFA, token-renewal and new-token callbacks handed to the
 * user-action lifecycle move it between states. Private predicates combine that status with API
 * initialization, token validity and certificate state to decide which kinds of work are due.
 * Dispose logs out, waiting at most three seconds, and then cleans up the API.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerLogic
{
    private readonly ControllerUrl _controllerUrl;
    private readonly IdentityProvider _identityProvider;
    private ProviderHandler _providerHandler;
    /// <summary>
    /// Current step of the token state machine; it starts at NoUpdate, the enum's default value.
    /// </summary>
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    /// <summary>
    /// Gates every ProcessAsync call. It is created with the same Inactive behavior that
    /// ForceDeviceClaimUpdate applies to the device-claims timer.
    /// </summary>
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;
    /// <summary>
    /// Starts true and is set back to true by HandleNewClaimsToken after each new claims token.
    /// </summary>
    private bool _checkNextCaCertificate = true;

    public event LogoutDelegate OnLogout;
    public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;
    public event Action OnCollectiveFailoverTriggered;

    public ControllerLogic(
        ControllerUrl controllerUrl,
        IdentityProvider identityProvider,
        ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic,
        ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider,
        ISiteStatusProvider siteStatusProvider,
        int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both validities start as Valid. Until something changes them,
        // ShouldUpdateEntitlementToken is not blocked by token validity, and the VPN-certificate
        // and device-claims checks are not blocked by expiry.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        _controllerRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive);
        _updateDeviceClaimsRetryTimer = new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public void Dispose()
    {
        // Logout runs on the thread pool and Wait returns after three seconds whether or not it
        // finished, so CleanUp is held up no longer than that. A failed logout is only logged.
        Task.Run(() =>
        {
            try
            {
                Log.Info("Logging out from controller.");
                _controllerApi.Logout();
                Log.Debug("Logout successful.");
            }
            catch (Exception ex)
            {
                Log.Info($"Logout failed. Reason: {ex.Message}");
            }
        }).Wait(TimeSpan.FromSeconds(3));
        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        _controllerRetryTimer.Reset();
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Returns without doing anything until the retry timer has timed out.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted before the work. Success resets it, but any caught exception
            // leaves it running, so the next attempt waits for it.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException cex) when (cex.InvalidCa)
        {
            // An invalid CA alternates the trusted CA between attempts. For example, a NoUpdate
            // state that fails becomes NextCaCert; if the next CA also fails, it goes back to
            // NoUpdate. Any other state, including VpnCert, goes to NextCaCert.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {cex.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {cex.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException ex)
        {
            // This is the only failure that propagates to the caller; it is wrapped as an API
            // version incompatibility.
            throw new ApiVersionIncompatibleException(ex.Message, ex);
        }
        catch (IOErrorMessageException ex)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
            // A rejected request of this kind, like a plain I/O failure, raises the collective
            // failover event. HTTP errors and parse errors are only logged.
            OnCollectiveFailoverTriggered?.Invoke();
        }
        catch (HttpInternalServerError ex)
        {
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {ex.Message}");
        }
        catch (HttpException ex)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {ex.Message}");
        }
        catch (System.IO.IOException ex)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {ex.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
        }
        catch (FormatException ex)
        {
            Log.Error($"JSON parsing error. {ex}");
        }
    }

    private void InitializeProviderHandler()
    {
        // The handler is created on first call and then kept.
        _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // If the identity provider needs UI interaction, a full renewal is started instead of a
        // plain claims update.
        _tokenUpdateStatus = _identityProvider.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

        // While WaitingForMfa is set, ShouldUpdateVpnCertificate returns false. The consumable
        // then routes each outcome: a new token goes to HandleNewClaimsToken, expiry goes back to
        // UpdateClaimsToken, and the other callbacks trigger logout with an internal error or a
        // failover.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;
        _userActionLifeCycleLogic.TokenRenewalResult(null);

        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
            onBoardingRestErrorContract.OtpMessage,
            HandleNewClaimsToken,
            HandleAuthenticationForMfaExpired,
            () => OnLogout?.Invoke(false, new(DisplayMessages.InternalError, 0)),
            () => OnCollectiveFailoverTriggered?.Invoke()));
    }

    private void HandleAuthenticationForMfaExpired()
    {
        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
    }

    private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
    {
        if (authResponse.PasswordWarning == null)
        {
            _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
        }
        else
        {
            // The callback is synchronous, so the password warning consumption is awaited by
            // blocking.
            _userActionLifeCycleLogic.ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).GetAwaiter().GetResult();
        }

        // A new claims token moves the state machine on to fetching entitlements, and it
        // re-enables the next-CA check.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization also needs a controller URL and a CA certificate to be present.
        return !_controllerApi.IsInitialized
            && _controllerUrl != null
            && _certificateProvider.CaCertificate != null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        // Refresh and update share the same guard and differ only in the expected status.
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (!_controllerApi.IsInitialized || _identityProvider == null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Entitlements are fetched only with a claims token that is fully Valid, not merely
        // unexpired.
        if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa()
    {
        return _tokenUpdateStatus == TokenUpdateStatus.TokenRenewalOngoing || _tokenUpdateStatus == TokenUpdateStatus.WaitingForMfa;
    }

    private bool ShouldUpdateVpnCertificate()
    {
        // A VPN certificate is requested when it is missing or forced, but only with an unexpired
        // claims token and while no renewal or MFA prompt is pending.
        return _controllerApi.IsInitialized &&
               (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
               _tokenProvider.ClaimsToken != null &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               !TokenRenewalOngoingOrWaitingForMfa();
    }

    private bool ShouldCheckNextCaCertificate()
    {
        return _controllerApi.IsInitialized && _tokenProvider.ClaimsToken != null && _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // Device claims are skipped while the site is suspended or the claims token has expired,
        // and otherwise follow the device-claims timer.
        return !_siteStatusProvider.Suspended &&
            _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
            _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ForceDeviceClaimUpdate()
    {
        _updateDeviceClaimsRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // The renewal consumable's callback puts the state machine back to UpdateClaimsToken.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }

    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa,
    }
}
