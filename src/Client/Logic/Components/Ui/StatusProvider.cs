/*
 * Sits between the UI and the session layer: UI calls for logout, suspend, profile switching,
 * settings and readiness are passed on to SetupLogic, the session collection logic, the settings
 * manager and secure storage. Events from the current session's ActionCenter and
 * SessionDetailsHandler are re-raised as this class's own events, and many state changes end in
 * SendCurrentState, which raises OnSendCurrentState. Session-backed properties read the
 * collection's current session and fall back to defaults or null when there is none. The
 * SessionCollectionLogic property must be assigned before any member that uses it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Signatures of events this class raises; only SendStoredSettingsDelegate passes data, the secure
/// storage blob.
/// </summary>
public delegate void SuspendOrResumeDelegate();
public delegate void CleanUpStateDelegate();
public delegate void SendCurrentStateDelegate();
public delegate void SendStoredSettingsDelegate(string secureStorageBlob);
public delegate void ShutdownDelegate();

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    /// <summary>
    /// In-memory settings that the Set methods change first and that UpdateSettings then copies
    /// into the settings manager.
    /// </summary>
    public readonly AppSettings AppSettings;
    /// <summary>
    /// Set when a web profile reload is signalled while the connection is not idle; Logout clears
    /// it and runs the deferred reload.
    /// </summary>
    private bool _profilesNeedReload;
    private readonly SessionCollection _sessionCollection;

    public SetupLogic SetupLogic { get; }
    public event SuspendOrResumeDelegate OnSuspendOrResume;
    public event CleanUpStateDelegate OnCleanUpState;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event SendStoredSettingsDelegate OnSendStoredSettings;
    public event ShutdownDelegate OnShutdown;
    public event ReadyDelegate OnReady;
    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event SamlLinkDelegate OnSendSamlLink;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event LogoutDelegate OnLogout;
    public event Action OnWebStatusUpdated;

    // ReSharper disable once InconsistentNaming
    private readonly AppShortcutStore _defaultShortcutStore = new();
    // ReSharper disable once InconsistentNaming
    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
    /// <summary>
    /// These three defaults back AppShortcutStore, ClientSettings and SessionDetailsHandler when
    /// there is no current session, so those properties do not return null.
    /// </summary>
    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();

    /// <summary>
    /// Null until the SessionCollectionLogic property is set; members that dereference it throw
    /// before then.
    /// </summary>
    private SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// Subscribes to its collaborators: setup updates resend state, log saving asks the current
    /// session for extra info, a secure storage reload triggers ReloadWebProfiles, and session
    /// changes rewire the session event handlers.
    /// </summary>
    public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler,
        ISettingsManager settingsManager, ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider, AppSettings appSettings,
        SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;
        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;
        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;
        // Each assignment subscribes to the new instance, forwarding its state requests and
        // finished profile switches and storing a selected profile id as the settings manager's
        // Profile; the value must not be null.
        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            _sessionCollectionLogic.OnProfileSelected += profileId =>
            {
                _settingsManager.Profile = profileId;
            };
        }
    }

    /// <summary>
    /// This and the next method forward to the session collection logic and need it set.
    /// </summary>
    public bool IsSessionFallback()
    {
        return _sessionCollectionLogic.IsFallbackSession();
    }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
    }

    /// <summary>
    /// Null when the collection has no current session, which is why most members below use
    /// null-conditional access.
    /// </summary>
    private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings
        ?? _clientSettingsDefault;

    public string HelpUrl => CurrentSessionLogic?.HelpUrl;

    public bool ShouldAutoLogin { get; set; }

    /// <summary>
    /// Unlike its neighbours this dereferences the current session directly, so it needs a session
    /// to exist.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping is not null;

    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler
        ?? _sessionDetailsHandlerDefault;

    /// <summary>
    /// Reports Idle when there is no session, so ReloadWebProfiles reloads at once in that case.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;

    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;

    public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

    /// <summary>
    /// Stored only in the settings manager; this class keeps no copy.
    /// </summary>
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Returns a new empty list rather than null when there is no action center.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        if (ActionCenter is not null)
        {
            return ActionCenter.GetPendingConsumerActions();
        }

        return [];
    }

    public IUserAction GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    /// <summary>
    /// Marks a switch as started with the current time and pushes state so the UI sees it.
    /// </summary>
    private void HandleOnStartProfileSwitch()
    {
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = DateTimeOffset.Now
        };

        SendCurrentState();
    }

    /// <summary>
    /// Only a switch recorded as Switching is moved to Done; a finish with no recorded start, or a
    /// second finish, changes nothing. No state is sent here.
    /// </summary>
    private void HandleOnFinishProfileSwitch()
    {
        if (AppSettings.LastProfileSwitch.SwitchingStatus != ProfileSwitching.Switching)
        {
            return;
        }

        AppSettings.LastProfileSwitch = new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Done,
            Timestamp = DateTimeOffset.Now
        };
    }

    /// <summary>
    /// Detaches from the action center and details handler that the collection reports now, then
    /// attaches to the incoming session, so events from a replaced session stop reaching this
    /// class. Removing a handler that was never added does nothing.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic sessionLogic)
    {
        if (ActionCenter is not null)
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
        }

        // With no session this resolves to the default handler, so the check passes either way.
        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
        }

        // With no incoming session every forwarding handler stays detached and no web status
        // update is raised.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
        // Raised once right away so listeners refresh the web status for the new session without
        // waiting for its first update.
        OnWebStatusUpdated?.Invoke();

        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
    }

    /// <summary>
    /// The common path by which the UI is asked to refresh; many handlers below finish by calling
    /// it.
    /// </summary>
    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// The reload deferred by ReloadWebProfiles runs here after the logout; it is started without
    /// awaiting, so Logout returns before the profiles are reloaded.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials);

        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            _ = SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    /// <summary>
    /// Listeners are notified only after the suspend completes; Resume below notifies right after
    /// its synchronous call.
    /// </summary>
    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");

        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    public void Resume()
    {
        Log.Debug("Resuming");

        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");

        OnShutdown?.Invoke();
    }

    /// <summary>
    /// Starts the profile change without awaiting it, so this returns before the profile is set.
    /// </summary>
    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);

        _ = SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic.AbortProfileSelection();
    }

    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    /// <summary>
    /// Reloads at once when ConnectionStatus is Idle, including when there is no session; otherwise
    /// it only sets the flag, so a signal that arrives while connected waits for the next Logout.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");

        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            _ = SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    /// <summary>
    /// Each removal is started and not awaited, so the method returns before the profiles are gone.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (var profile in _sessionCollection.Profiles)
        {
            _ = SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Clears secure storage, then the settings manager; no state update is sent.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    /// <summary>
    /// The stored blob must be saved before AutoSaml, KeepCredentials and NoIntroMessage are read
    /// back from the settings manager, because those values come from it.
    /// </summary>
    public void Ready(ReadyParams readyParams)
    {
        // The readyParams JSON is built only when debug logging is on.
        if (Log.IsDebugEnabled)
        {
            Log.Debug("NotifyOnReady with '" + Serializer.ToJson(readyParams) + "'");
        }

        Log.Trace("Received ready");

        // A null or empty blob skips the restore and leaves AppSettings as it was.
        if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.KeepCredentials = _settingsManager.KeepCredentials;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;

            // Skipping the intro marks the portal banner as shown on the current session's
            // details, or on the default handler when there is no session.
            if (AppSettings.NoIntroMessage)
            {
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }

        // ShouldAutoLogin is set only after both events, so handlers of OnReady and
        // OnSendCurrentState still see its previous value.
        OnReady?.Invoke();
        SendCurrentState();

        ShouldAutoLogin = readyParams.AutoLogin;
    }

    /// <summary>
    /// Each setter of this kind changes AppSettings and then calls UpdateSettings, which persists
    /// the values and resends state unless the settings manager is a service.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    public void SetKeepCredentials(bool value)
    {
        AppSettings.KeepCredentials = value;
        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Changes only the language; AppSettings and the UI state are left untouched.
    /// </summary>
    public void SetLocale(string locale)
    {
        Log.Info("Setting locale to " + locale + ".");
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Locale, OS, device id and browser go to the system information provider, while the host is
    /// kept in AppSettings.
    /// </summary>
    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);

        AppSettings.BrowserHost = host;
    }

    public string SaveLogs()
    {
        return _logPackageHandler.SaveLogs();
    }

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    /// <summary>
    /// Hands the blob to OnSendStoredSettings listeners; nothing is stored here.
    /// </summary>
    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    /// <summary>
    /// Copies all five persisted values on every call, whichever one changed.
    /// </summary>
    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        // For a service settings manager nothing is persisted, no PIN is removed and no state is
        // sent, though the caller has already changed AppSettings.
        if (_settingsManager.IsService)
        {
            return;     // Service settings manager can't access SecureStorage !
        }

        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.KeepCredentials = settings.KeepCredentials;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;

        // Turning PIN caching off drops the cached PIN of the selected profile's certificate when
        // that profile uses a CertificateProvider.
        if (!settings.PinCaching && _sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider certificateProvider)
        {
            certificateProvider.SecureCertificate?.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    /// <summary>
    /// Raises the suspend/resume event before the general state update.
    /// </summary>
    private void NotifyOnSuspendOrResume()
    {
        Log.Trace("[NotifyOnSuspendOrResume]");

        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// A missing settings contract or collective identifier returns early with no state update.
    /// When applyProfilesDirectly is true, ShouldAutoLogin becomes true; it is never reset here.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings,
                                                                ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
                                                                bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");

        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }

        // When SetupLogic reports that the configuration needs handling, a user action is added
        // whose callback applies the configurations from disk; otherwise any such action is
        // removed. State is sent in both cases.
        if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
        {
            await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
        }
        else
        {
            SessionCollectionLogic.RemoveProfileConfigurationUserAction();
        }

        SendCurrentState();
    }

    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

        OnPendingConsumerActionsUpdated?.Invoke();
        SendCurrentState();
    }

    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace("[NotifyOnSendSamlLink]");

        // A null instance reaches only the handler that subscribed first, called with a null
        // instance; with two live apps subscribed, only the earlier one gets the link. A set
        // instance goes to every subscriber.
        if (instance is null)
        {
            // Backward compatibility: choose the first live app (the only live app in old version)
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
        }
        else
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
    }

    private void NotifyOnWebStatusUpdated()
    {
        OnWebStatusUpdated?.Invoke();
    }

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace("[NotifyOnSendWeblink]");
        OnSendWeblink?.Invoke(url);
    }

    /// <summary>
    /// Lets the current session write its extra log info to the temp directory and returns the
    /// shortcut store, which is the default store when there is no session.
    /// </summary>
    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }

}
