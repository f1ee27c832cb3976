/*
 * Turns each incoming remote call from the client UI into a typed contract, wraps it in the
 * matching contract-logic object, and hands it to the shared incoming-contract dispatcher, whose
 * result is returned to the caller as-is. A few calls skip the dispatcher and go straight to the
 * status provider inherited from the handshake base (ready, logs, banner and intro flags, web
 * profile reload) or to the dispatcher's lifecycle methods (logout, suspend, resume, quit). Calls
 * that a web-hosted client may not make are guarded by NotAllowedOnWeb, which throws a JSON-RPC
 * error before any contract is built. The only per-instance state is the dispatcher, the web flag
 * and the live-app instance id, all fixed at construction.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The public lower-case methods form the remote surface; almost all follow the same steps: log,
/// optionally reject web callers, build a contract, dispatch it through ContractResponse.
/// </summary>
public class EmpowerRpcService : EmpowerRpcServiceHandshake
{
    
    /// <summary>
    /// Receives every contract built here; the object it returns becomes each method's RPC result.
    /// </summary>
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    /// <summary>
    /// Read only by NotAllowedOnWeb; when true, guarded methods throw instead of dispatching.
    /// </summary>
    private readonly bool _isWeb;
    /// <summary>
    /// Copied into the SAML login contracts so the login flow is tied to this live-app instance.
    /// </summary>
    private readonly Guid _liveAppInstance;

    /// <summary>
    /// The status provider goes to the base class and is reached afterwards through StatusProvider.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic,
        bool isWeb,  Guid liveAppInstance) : base(statusProvider)
    {
        _incomingContractLogic = incomingContractLogic;
        _isWeb = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    #region Ready
    /// <summary>
    /// Marks the client ready through the status provider, then, for web clients only, clears any
    /// pending login error by dispatching a remove-login-error contract; that dispatch result is
    /// discarded since the method returns nothing.
    /// </summary>
    public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        StatusProvider.Ready(new ReadyParams
        {
            AutoLogin = autoLogin,
            StoredSettingsBlob = storedSettingsBlob
        }); // Should be run before _incomingContractLogic.ContractResponse
        
        // Decides web from the app settings' client type, not from the _isWeb flag passed to the
        // constructor.
        if( StatusProvider.AppSettings.ClientType == ClientType.Web)
            _incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
    }

    #endregion Ready

    #region Settings
    /// <summary>
    /// Switches to the named profile; the name is passed through unchecked and logged in full.
    /// </summary>
    public object setProfile(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        return _incomingContractLogic.ContractResponse(new SetProfileContractLogic(new SetProfileContract
        {
            Profile = profile
        }));
    }

    /// <summary>
    /// Reuses SetProfileContract as the payload but dispatches the remove-profile logic instead.
    /// </summary>
    public object removeProfile(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        // Runs before the contract is built, so a rejected web call leaves the dispatcher
        // untouched.
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new RemoveProfileContractLogic(new SetProfileContract
        {
            Profile = profile
        }));
    }

    /// <summary>
    /// Desktop-only setting: web callers are rejected before the auto-start contract is dispatched.
    /// </summary>
    public object setAutoStart(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new SetAutoStartContractLogic(new SetAutoStartContract
        {
            AutoStart = autoStart
        }));
    }
    
    /// <summary>
    /// Not gated, so web and desktop clients can both change the automatic SAML setting.
    /// </summary>
    public object setAutoSaml(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return _incomingContractLogic.ContractResponse(new SetAutoSamlContractLogic(new SetAutoSamlContract
        {
            AutoSaml = autoSaml
        }));
    }
    
    /// <summary>
    /// The flag is carried in the contract's KeepCredentials property.
    /// </summary>
    public object setKeepCredentials(bool enabled)
    {
        Log.Debug($"SetKeepCredentials to '{enabled}'");
        return _incomingContractLogic.ContractResponse(new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract()
        {
            KeepCredentials = enabled
        }));
    }

    /// <summary>
    /// Desktop-only; web callers hit the NotAllowedOnWeb exception first.
    /// </summary>
    public object setPinCaching(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new SetPinCachingContractLogic(new SetPinCachingContract
        {
            PinCaching = pinCaching
        }));
    }

    /// <summary>
    /// Sends an empty approval contract; the optional argument is not placed in the contract.
    /// </summary>
    public object verifyUserApproval(string? a = null)
    {
        Log.Debug("VerifyUserApproval");
        return _incomingContractLogic.ContractResponse(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
    }

    #endregion Settings

    #region Login / Logout and ungated methods

    /// <summary>
    /// Uses the same SetMimeUrl logic as setMimeUrl but leaves the contract's AutoLogin at its
    /// default.
    /// </summary>
    public object setProvidedUrl(string url)
    {
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
        {
            Url = url
        }));
    }

    /// <summary>
    /// Validation goes through its own contract logic with the same UrlContract shape as setting
    /// the URL.
    /// </summary>
    public object validateUrl(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new ValidateUrlContractLogic(new UrlContract
        {
            Url = url
        }));
    }

    /// <summary>
    /// Same dispatch as setProvidedUrl, with the caller's autoLogin choice copied into the
    /// contract.
    /// </summary>
    public object setMimeUrl(string url, bool autoLogin)
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse(new SetMimeUrlContractLogic(new UrlContract
        {
            Url = url,
            AutoLogin = autoLogin
        }));
    }

    public object setLocale(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");
        return _incomingContractLogic.ContractResponse(new SetLocaleContractLogic(new SetLocaleContract
        {
            Locale = locale
        }));
    }

    /// <summary>
    /// Only the username is logged; the password goes into the contract alone, and the logic also
    /// receives the crypto key from the app settings as a second constructor argument.
    /// </summary>
    public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        Log.Debug($"LoginCredentials with username '{username}'");
        return _incomingContractLogic.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract
        {
            Username = username,
            Password = password,
            RememberMe = rememberMe,
            UseStoredCredentials = useStoredCredentials
        }, StatusProvider.AppSettings.CryptoKey));
    }

    /// <summary>
    /// Starts a SAML login tagged with this service's live-app instance id.
    /// </summary>
    public object loginSaml(string? a = null)
    {
        Log.Debug("LoginSaml");
        return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract
        {
            LiveAppInstance = _liveAppInstance
        }));
    }
    
    /// <summary>
    /// Same logic and contract as loginSaml, differing only by SwitchUser being set to true.
    /// </summary>
    public object switchUserExternal(string? a=null)
    {
        Log.Debug("SwitchUserExternal");
        return _incomingContractLogic.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract
        {
            SwitchUser = true,
            LiveAppInstance = _liveAppInstance
        }));
    }

    /// <summary>
    /// The certificate is picked by thumbprint; the thumbprint is not logged.
    /// </summary>
    public object loginCertificate(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return _incomingContractLogic.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract
        {
            Thumbprint = thumbprint
        }));
    }

    /// <summary>
    /// Supplies the PIN for a pending certificate login through the PIN logic.
    /// </summary>
    public object loginCertificatePin(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return _incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract
        {
            Pin = pin
        }));
    }

    /// <summary>
    /// Shares the PIN logic with loginCertificatePin; CancelPin is set and Pin left unset, so the
    /// same logic handles both submit and cancel.
    /// </summary>
    public object loginCertificatePinCancel(string? a = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        return _incomingContractLogic.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract
        {
            CancelPin = true
        }));
    }     
    
    /// <summary>
    /// A separate refresh logic gets a certificate contract whose only set field is Refresh.
    /// </summary>
    public object loginCertificateRefresh(string? a = null)
    {
        Log.Debug("loginCertificateRefresh");
        return _incomingContractLogic.ContractResponse(new LoginCertificateRefreshLogic(new LoginCertificateContract
        {
            Refresh = true
        }));
    }
    
    /// <summary>
    /// Forwards the MFA code; the code itself is kept out of the log.
    /// </summary>
    public object loginMfaCode(string pin)
    {
        Log.Debug("LoginMfaCode");
        return _incomingContractLogic.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract
        {
            Pin = pin
        }));
    }

    /// <summary>
    /// FIDO2 and push MFA carry no data, so they dispatch an EmptyContract.
    /// </summary>
    public object loginMfaFido2(string? a = null)
    {
        Log.Debug("LoginMfaFido2");
        return _incomingContractLogic.ContractResponse(new LoginMfaFido2ContractLogic(new EmptyContract()));
    }
    
    /// <summary>
    /// Reuses LoginMfaCodeContract to carry the FIDO2 PIN, but dispatches it to the FIDO2 PIN
    /// logic.
    /// </summary>
    public object loginMfaFido2Pin(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        return _incomingContractLogic.ContractResponse(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract
        {
            Pin = pin
        }));
    }

    public object loginMfaPush(string? a = null)
    {
        Log.Debug("LoginMfaPush");
        return _incomingContractLogic.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Same dispatch that ready performs automatically for web clients, here available on demand.
    /// </summary>
    public object removeLoginError(string? a = null)
    {
        Log.Debug("removeLoginError");
        return _incomingContractLogic.ContractResponse(new RemoveLoginErrorContractLogic(new RespondGenericContract()));
    }

    /// <summary>
    /// Aborting profile selection and cancelling auto-login or login each send an empty contract to
    /// their own logic.
    /// </summary>
    public object abortProfileSelection(string? a = null)
    {
        Log.Debug("AbortProfileSelection");
        return _incomingContractLogic.ContractResponse(new AbortProfileSelectionContractLogic(new EmptyContract()));
    }    
    
    public object cancelAutoLogin(string? a = null)
    {
        Log.Debug("CancelAutoLogin");
        return _incomingContractLogic.ContractResponse(new CancelAutoLoginContractLogic(new EmptyContract()));
    }
    
    public object cancelLogin(string? a = null)
    {
        Log.Debug("CancelLogin");
        return _incomingContractLogic.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// Not gated and not routed through ContractResponse; it calls the dispatcher's Logout directly
    /// and returns nothing.
    /// </summary>
    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        _incomingContractLogic.Logout();
    }

    /// <summary>
    /// Because this method is async, the exception from NotAllowedOnWeb surfaces as a faulted task
    /// rather than a synchronous throw.
    /// </summary>
    public async Task suspendAsync(string? a = null)
    {
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        await _incomingContractLogic.SuspendAsync();
    }

    /// <summary>
    /// Desktop-only counterpart to suspendAsync; calls Resume synchronously.
    /// </summary>
    public void resume(string? a = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        _incomingContractLogic.Resume();
    }

    /// <summary>
    /// Logged at info level, unlike the other calls; desktop-only, and asks the dispatcher to shut
    /// down.
    /// </summary>
    public void quit(string? a = null)
    {
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        _incomingContractLogic.Shutdown();
    }

    #endregion Login / Logout and ungated methods

    #region Ready contract responses

    /// <summary>
    /// The ready-contract responses below answer prompts the client was shown, each identified by
    /// the prompt's id.
    /// </summary>
    public object respondMotd(string id)
    {
        Log.Debug($"respondMotd with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMotdContractLogic(new MessageOfTheDayContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// Acknowledges an unsupported-shortcut prompt with a generic id-only contract.
    /// </summary>
    public object respondUnsupportedShortcut(string id)
    {
        Log.Debug($"respondUnsupportedShortcut with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondUnsupportedShortcutContractLogic(
            new RespondGenericContract
            {
                Id = id
            }));
    }

    /// <summary>
    /// Activate and deactivate share UserActionContract and differ only in the logic class they
    /// dispatch to.
    /// </summary>
    public object activateUserAction(string id)
    {
        Log.Debug($"activateUserAction with id: {id}");
        return _incomingContractLogic.ContractResponse(new ActivateActionContractLogic(new UserActionContract
        {
            Id = id
        }));
    }
    
    public object deactivateUserAction(string id)
    {
        Log.Debug($"deactivateUserAction with id: {id}");
        return _incomingContractLogic.ContractResponse(new DeactivateActionContractLogic(new UserActionContract
        {
            Id = id
        }));
    }

    public object respondMessage(string id)
    {
        Log.Debug($"RespondMessage with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMessageContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// Carries both the prompt id and the reason text the user entered; both are logged.
    /// </summary>
    public object respondReason(string id, string reason)
    {
        Log.Debug($"RespondReason with id:{id} and reason: {reason}");
        return _incomingContractLogic.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract
        {
            Id = id,
            Reason = reason
        }));
    }

    /// <summary>
    /// Only the id is logged; the new password travels in the contract.
    /// </summary>
    public object respondRenewCredentials(string id, string password)
    {
        Log.Debug($"RespondRenewCredentials with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondRenewCredentialsContractLogic(
            new RespondCredentialsContract
            {
                Id = id,
                Password = password,
            }));
    }

    public object respondRenewCertificate(string id)
    {
        Log.Debug($"RespondRenewCertificate with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondRenewCertificateContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }
    
    /// <summary>
    /// The PIN for certificate renewal is sent in the contract and not logged.
    /// </summary>
    public object respondRenewCertificatePin(string id, string pin)
    {
        Log.Debug($"RespondRenewCertificatePin with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract
        {
            Id = id,
            Pin = pin
        }));
    }

    public object respondRenewExternal(string id)
    {
        Log.Debug($"RespondRenewExternal with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondRenewExternalContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }
    

    /// <summary>
    /// MFA answers pair the prompt id with the entered code; the FIDO2 PIN variant reuses
    /// RespondMfaContract with its own logic.
    /// </summary>
    public object respondMfaCode(string id, string pin)
    {
        Log.Debug($"RespondMfaCode with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract
        {
            Id = id,
            Pin = pin
        }));
    }

    public object respondMfaFido2(string id)
    {
        Log.Debug($"RespondMfaFido2 with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }
    
    public object respondMfaFido2Pin(string id, string pin)
    {
        Log.Debug($"RespondMfaFido2Pin with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract
        {
            Id = id,
            Pin = pin
        }));
    }
    
    /// <summary>
    /// Push approval is sent as a UserActionContract holding only the id.
    /// </summary>
    public object respondMfaPush(string id)
    {
        Log.Debug($"RespondMfaPush with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondMfaPushContractLogic(new UserActionContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// The password is not logged, only the prompt id.
    /// </summary>
    public object respondEnterPassword(string id, string password)
    {
        Log.Debug($"respondEnterPassword with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondEnterPasswordContractLogic(new RespondCredentialsContract
        {
            Id = id,
            Password = password
        }));
    }
    
    /// <summary>
    /// One-argument overload: answers the certificate password prompt without a PIN.
    /// </summary>
    public object respondEnterPasswordCertificate(string id)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }
    
    /// <summary>
    /// Two-argument overload with the same RPC name; it routes to the PIN logic with a
    /// RespondCertificatePinContract.
    /// </summary>
    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Log.Debug($"respondEnterPasswordCertificate with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract
        {
            Id = id,
            Pin = pin
        }));
    }

    public object respondEnterPasswordExternal(string id)
    {
        Log.Debug($"respondEnterPasswordExternal with id:{id}");
        return _incomingContractLogic.ContractResponse(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// Accepting and cancelling the reconnect fallback profile are two logic classes given the same
    /// id-only contract.
    /// </summary>
    public object respondReconnectFallbackProfile(string id)
    {
        Log.Debug($"respondReconnectFallbackProfile with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondReconnectFallbackProfile(new RespondGenericContract
        {
            Id = id
        }));
    }

    public object respondCancelReconnectFallbackProfile(string id)
    {
        Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondCancelReconnectFallbackProfile(new RespondGenericContract
        {
            Id = id
        }));
    }

    public object respondClientUpdate(string id)
    {
        Log.Debug($"respondClientUpdate with id: {id}");
        return _incomingContractLogic.ContractResponse(new RespondClientUpdateContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// The log line omits the id, unlike most other responses.
    /// </summary>
    public object respondProfileConfigurationUpdate(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        return _incomingContractLogic.ContractResponse(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// Logged as respondUserActionBack although the method is named triggerUserActionBack.
    /// </summary>
    public object triggerUserActionBack(string id)
    {
        Log.Debug("respondUserActionBack");
        return _incomingContractLogic.ContractResponse(new RespondUserActionBackLogic(new RespondGenericContract
        {
            Id = id
        }));
    }

    #endregion Ready contracts

    /// <summary>
    /// Reports that the app with the given id was triggered.
    /// </summary>
    public object appTriggered(string id)
    {
        Log.Debug($"appTriggered with id: {id}");
        return _incomingContractLogic.ContractResponse(new AppTriggeredContractLogic(new AppTriggeredContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// The id is optional and may reach the contract as null.
    /// </summary>
    public object appCancelled(string? id=null)
    {
        Log.Debug($"respondAppCancelled with id: {id}");
        return _incomingContractLogic.ContractResponse(new AppCancelledContractLogic(new AppCancelledContract
        {
            Id = id
        }));
    }

    /// <summary>
    /// Returns the status provider's string directly instead of a dispatched contract result.
    /// </summary>
    public string saveLogs(string? a = null)
    {
        Log.Debug("saveLogs");
        return StatusProvider.SaveLogs();
    }

    #region System properties / Errors

    /// <summary>
    /// Entitlement queries carry no arguments, so an EmptyContract is dispatched.
    /// </summary>
    public object getEntitlements(string? a=null)
    {
        Log.Debug("getEntitlements");
        return _incomingContractLogic.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract()));
    }

    /// <summary>
    /// All five values, including the browser details object and host, are copied into one
    /// contract; host and browser are left out of the log.
    /// </summary>
    public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return _incomingContractLogic.ContractResponse(new SetSystemInformationContractLogic(new SetSystemInformationContract
        {
            Locale = locale,
            Os = os,
            DeviceId = deviceId,
            Browser = browser,
            Host = host
        }));
    }

    /// <summary>
    /// Records the banner as shown on the status provider; nothing is dispatched or returned.
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// Always passes true; no call here sets the flag back to false.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Goes straight to the status provider, logging a warning every time it is called.
    /// </summary>
    public void reloadWebProfiles()
    {
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    #endregion System properties / Errors
    
    /// <summary>
    /// Guard for desktop-only calls: returns silently when not web, otherwise logs and throws so
    /// the remote caller receives an error.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!_isWeb)
            return;
        
        Log.Warn("Web Client attempted an API that is not allowed.");
        // The error reaches the client as message "Not allowed" with code -10; the cast makes the
        // null bind as object-typed error data.
        throw new RemoteInvocationException("Not allowed", -10, (object?)null);
    }
}
