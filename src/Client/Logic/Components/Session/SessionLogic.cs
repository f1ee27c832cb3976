/*
 * Runs one profile's sign-in as a state machine over _loginState. ProcessAsync advances it by one
 * step per pass under a one-permit semaphore, which also keeps suspend, resume, logout and dispose
 * from overlapping with a pass. A failed Setup leaves a session error and is tried again on a
 * retry timer. A successful Setup builds a login handler through LoginHandlerFactory, which calls
 * back into CreateLoginHandlerContext for fresh LoginData. Handler tasks run off the loop and are
 * polled each pass, and the LoginHandlerResult each one ends with picks the next state. A logout
 * raised by ControllerLogic is only recorded, and the pass that holds the gate carries it out once
 * its step is over.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sign-in of one profile, driven by ProcessAsync on the processing loop:
/// Setup (contact the controller: CA checked against the profile, identity provider fetched) →
/// Login (the login handler of the provider kind waits for the UI or signs in by itself) →
/// LoggingIn (signed in: controller logic refreshes the tokens; the sites hook deploys the sites).
/// Logout, suspend and resume come from UI threads; they and the passes run one at a time.
/// </summary>
public class SessionLogic : ISessionLogic
{
    /// <summary>
    /// Handed to each ControllerLogic built at sign-in; 3600 seconds is one hour.
    /// </summary>
    private const int DeviceClaimsUpdateSeconds = 3600;
    /// <summary>
    /// Caps IsAvailableAsync's TCP connect at 2 seconds, on top of the caller's own cancellation.
    /// </summary>
    private const int ProbeTimeoutMs = 2000;

    /// <summary>
    /// One permit: ProcessAsync, SuspendAsync, Resume, Logout and Dispose each take it, so at most
    /// one of them runs at a time. Resume, Logout and Dispose wait for it by blocking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly AppSettings _appSettings;
    private readonly ISecureStorage _secureStorage;
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _controllerLoginApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ActionCenter _actionCenter;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ClientCertificateStore _clientCertificateStore;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly RememberedCredentials _rememberedCredentials;
    private readonly Func<bool> _shouldAutoLogin;
    private readonly ISessionSites _sites;
    private readonly IDeviceNetworkLogic _deviceNetworkLogic;
    /// <summary>
    /// Paces Setup attempts: a pass contacts the controller only once this has timed out. It is
    /// reset after a successful Setup, on logout and when a handler falls back to Setup.
    /// </summary>
    private readonly RetryTimer _setupRetryTimer = new RetryTimerIncreasing(2, 60);

    /// <summary>
    /// Setup and LoggingIn have their own branches in ProcessAsync; every other value goes to
    /// ProcessLoginAsync.
    /// </summary>
    private LoginState _loginState = LoginState.Setup;
    private ControllerUrl _controllerUrl;
    private LoginData _loginData;
    private ILoginHandler _loginHandler;
    /// <summary>
    /// Null means the current round has not started yet; a non-null task is polled on each pass
    /// until it completes.
    /// </summary>
    private Task<LoginHandlerResult> _loginTask;
    private ControllerLogic _controllerLogic;
    private ConnectionStatus _connectionStatus = ConnectionStatus.Idle;
    /// <summary>
    /// The logout reason waits here until the next round's StartAsync shows it, and is then
    /// cleared.
    /// </summary>
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// Set by ControllerLogic's OnLogout or by an incompatible API during a pass, and carried out
    /// at the end of that pass.
    /// </summary>
    private (bool RemoveCredentials, ErrorMessage ErrorMessage)? _requestedLogout;
    /// <summary>
    /// Set by every logout and never cleared in this class, so automatic sign-in stays off for the
    /// life of this object.
    /// </summary>
    private bool _autoLoginBlocked;
    /// <summary>
    /// Whether the current round started with automatic sign-in allowed; it stops the catch-up in
    /// ProcessLoginAsync from restarting a round that already tried.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// Last answer from _sites.ProcessAsync, so the status changes only when deployment flips.
    /// </summary>
    private bool _sitesDeployed;
    private bool _disposed;

    public SessionLogic(
        Profile profile,
        AppSettings appSettings,
        ISecureStorage secureStorage,
        ControllerApi controllerApi,
        ControllerLoginApi controllerLoginApi,
        ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider,
        ActionCenter actionCenter,
        SiteStatusProvider siteStatusProvider,
        RememberedCredentials rememberedCredentials,
        Func<bool> shouldAutoLogin,
        UserActionLifeCycleLogic userActionLifeCycleLogic = null,
        ISessionSites sites = null,
        IDeviceNetworkLogic deviceNetworkLogic = null,
        ClientCertificateStore clientCertificateStore = null)
    {
        Profile = profile;
        _appSettings = appSettings;
        _secureStorage = secureStorage;
        _controllerApi = controllerApi;
        _controllerLoginApi = controllerLoginApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _actionCenter = actionCenter;
        // The default builds a ProviderHandlerFactory that forwards SAML links and web links
        // through the action center.
        _userActionLifeCycleLogic = userActionLifeCycleLogic ?? new UserActionLifeCycleLogic(actionCenter,
            new ProviderHandlerFactory(secureStorage, actionCenter.SendSamlLink, actionCenter.SendWeblink));
        _clientCertificateStore = clientCertificateStore ?? new ClientCertificateStore(null);
        _siteStatusProvider = siteStatusProvider;
        _rememberedCredentials = rememberedCredentials;
        _shouldAutoLogin = shouldAutoLogin;
        _sites = sites;
        if (_sites != null)
        {
            _sites.OnSitesChanged += statuses =>
            {
                // Each change of site statuses is stored for the UI and pushed at once.
                SessionDetailsHandler.SessionDetails.Sites = statuses;
                SendCurrentState();
            };
        }

        // A trusted network suspends the session and leaving it resumes; both happen inside a pass.
        _deviceNetworkLogic = deviceNetworkLogic;
        if (_deviceNetworkLogic != null)
        {
            // These handlers call SetSuspendedAsync directly, not SuspendAsync: they run inside a
            // pass, which already holds the semaphore, and the semaphore cannot be taken twice.
            _deviceNetworkLogic.OnSuspend += () => SetSuspendedAsync(true).GetAwaiter().GetResult();
            _deviceNetworkLogic.OnResume += () => SetSuspendedAsync(false).GetAwaiter().GetResult();
            // Before sign-in there is no ControllerLogic, so an address change then does nothing.
            _deviceNetworkLogic.OnIpAddressChange += () => _controllerLogic?.ForceDeviceClaimUpdate();
        }
        // A failover reported during sign-in marks the session unavailable and is raised again to
        // listeners; Dispose unsubscribes.
        _controllerLoginApi.OnCollectiveFailoverTriggered += Failover;
    }

    public Profile Profile { get; }

    /// <summary>
    /// MaxValue means available; otherwise it holds the time of the first failure since the session
    /// was last reachable.
    /// </summary>
    public DateTimeOffset UnavailableAt { get; private set; } = DateTimeOffset.MaxValue;

    public event Action OnCollectiveFailoverTriggered;

    public ConnectionStatus ConnectionStatus
    {
        get
        {
            // While a login action is pending its state tells whether the user is being signed in.
            if (_connectionStatus == ConnectionStatus.WaitingForLogin &&
                _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>().Any(a => a.Authenticating))
            {
                return ConnectionStatus.LoggingIn;
            }

            return _connectionStatus;
        }
    }

    public bool IsSuspended { get; private set; }

    public IActionCenter ActionCenter => _actionCenter;

    /// <summary>
    /// Null until the token provider holds authorization data.
    /// </summary>
    public ControllerDefinedClientSettings ClientSettings => _tokenProvider.AuthorizationData?.ClientSettings;

    /// <summary>
    /// Profile URLs carry no help address, so there is none to show.
    /// </summary>
    public string HelpUrl => null;

    public SessionDetailsHandler SessionDetailsHandler { get; } = new();

    /// <summary>
    /// Example: 15 minutes from the controller gives a 15-minute TimeSpan; 0, a negative value or
    /// no data gives null.
    /// </summary>
    public TimeSpan? InactivityTimeout => _tokenProvider.AuthenticationData?.InactivityTimeoutMinutes is { } minutes and > 0
        ? TimeSpan.FromMinutes(minutes)
        : null;

    public async Task ProcessAsync(Time currentTime)
    {
        await _gate.WaitAsync();
        try
        {
            // After Dispose a pass does nothing; the finally still releases the semaphore.
            if (_disposed)
            {
                return;
            }

            switch (_loginState)
            {
                case LoginState.Setup:
                    await ProcessSetupAsync(currentTime);
                    break;
                case LoginState.LoggingIn:
                    await ProcessLoggedInAsync(currentTime);
                    break;
                default:
                    await ProcessLoginAsync();
                    break;
            }

            // The logout is carried out only after the step has returned, so the ControllerLogic
            // that requested it is disposed outside its own ProcessAsync.
            if (_requestedLogout is { } logout)
            {
                _requestedLogout = null;
                LogoutInternal(logout.RemoveCredentials, logout.ErrorMessage);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ProcessSetupAsync(Time currentTime)
    {
        // Until the retry timer runs out, a Setup pass does nothing.
        if (!_setupRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        // The timer restarts before the attempt, so a failure waits a full period before the next
        // try.
        _setupRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
        SetStatus(ConnectionStatus.Initializing);
        try
        {
            var controllerUrl = new ControllerUrl(Profile.ControllerHost);
            // InitializeController is synchronous, so it runs on the thread pool while the pass
            // awaits it. Its third out value is not used.
            var (identityProvider, newCertificate) = await Task.Run(() =>
            {
                _controllerLoginApi.InitializeController(controllerUrl, Profile.CaFingerprint, Profile.IdentityProviderName,
                    Profile.NextCaFingerprint, out var provider, out var certificate, out _);
                return (provider, certificate);
            });

            // A certificate that comes back from the controller is stored under the controller's
            // host name.
            if (!string.IsNullOrEmpty(newCertificate))
            {
                _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, newCertificate);
            }

            Log.Info($"Controller of {Profile.ToLogString()} initialized.");
            _controllerUrl = controllerUrl;
            Profile.IdentityProvider = identityProvider;
            // A successful contact clears both the unavailability and any earlier session error.
            UnavailableAt = DateTimeOffset.MaxValue;
            _setupRetryTimer.Reset();
            SessionDetailsHandler.SetErrorMessage(null);
            // Creating the handler also replaces _loginData through CreateLoginHandlerContext.
            StartLoginRound(LoginHandlerFactory.Create(this, identityProvider));
        }
        catch (Exception e) when (e is IOErrorMessageException or IOException)
        {
            // With the CA already stored, the provider lookup is the first request and its network
            // failure arrives unmapped.
            Log.Warn($"Controller of {Profile.ToLogString()} is not reachable: {e.Message}");
            // Only network failures mark the session unavailable; refusals and certificate,
            // version, address and format errors set an error but leave UnavailableAt as it is.
            MarkUnavailable();
            SetSessionError(new ErrorMessage(DisplayMessages.ControllerConnectionError));
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Controller of {Profile.ToLogString()} refused: {e.Message}");
            SetSessionError(e.ErrorMessage);
        }
        catch (CertificateInvalidException e)
        {
            Log.Warn($"Controller of {Profile.ToLogString()} has a certificate the stored CA does not accept: {e.Message}");
            SetSessionError(new ErrorMessage(DisplayMessages.InvalidCertificateError));
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Controller of {Profile.ToLogString()} is not compatible: {e.Message}");
            SetSessionError(new ErrorMessage(DisplayMessages.ApiIncompatibleError));
        }
        catch (ArgumentException e)
        {
            Log.Error($"{Profile.ToLogString()} has no usable controller address: {e.Message}");
            SetSessionError(new ErrorMessage(DisplayMessages.NotAController));
        }
        catch (FormatException e)
        {
            Log.Error($"Controller of {Profile.ToLogString()} sent an answer that cannot be read: {e.Message}");
            SetSessionError(new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator));
        }
    }

    private void StartLoginRound(ILoginHandler loginHandler)
    {
        // The old handler is disposed before it is replaced, and clearing the task makes the next
        // pass start the new round.
        _loginHandler?.Dispose();
        _loginHandler = loginHandler;
        _loginTask = null;
        // Always Login here; the on-boarding branch sets OnBoardingOtp again afterwards.
        _loginState = LoginState.Login;
    }

    private async Task ProcessLoginAsync()
    {
        if (_loginHandler is null)
        {
            return;
        }

        if (_loginTask is null)
        {
            // First pass of a round: try automatic sign-in, and if it does not finish the step,
            // start the handler's interactive round.
            SetStatus(ConnectionStatus.WaitingForLogin);
            // Automatic sign-in only when the UI allows it and no logout has happened on this
            // object.
            var allowAutoLogin = _shouldAutoLogin() && !_autoLoginBlocked;
            _autoLoginTried = allowAutoLogin;
            var (done, result) = await AutoLoginAsync(allowAutoLogin);
            if (done)
            {
                await HandleLoginResultAsync(result);
                return;
            }

            // An error from the automatic attempt, such as refused stored credentials, is shown on
            // the login action. The logout reason goes with it once and is then cleared.
            _loginTask = _loginHandler.StartAsync(result?.ErrorMessage, _logoutErrorMessage);
            _logoutErrorMessage = null;
            SendCurrentState();
            return;
        }

        if (!_loginTask.IsCompleted)
        {
            // The UI may allow automatic sign-in (ready) after the round started: start it again.
            if (!_autoLoginTried && _loginState == LoginState.Login && _shouldAutoLogin() && !_autoLoginBlocked &&
                ConnectionStatus == ConnectionStatus.WaitingForLogin)
            {
                StartLoginRound(LoginHandlerFactory.Create(this, Profile.IdentityProvider));
            }

            return;
        }

        LoginHandlerResult loginResult;
        try
        {
            // The task has completed, so this gives its result or throws its exception without
            // waiting.
            loginResult = await _loginTask;
        }
        catch (ErrorMessageException e)
        {
            loginResult = new LoginHandlerResult(LoginState.Login, e.ErrorMessage);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Error($"Sign-in of {Profile.ToLogString()} failed: {e}");
            // Any other failure is logged and becomes an internal error shown in a new round.
            loginResult = new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.InternalError));
        }

        await HandleLoginResultAsync(loginResult);
    }

    private async Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin)
    {
        try
        {
            return await _loginHandler.AutoLoginAsync(allowAutoLogin);
        }
        catch (ErrorMessageException e)
        {
            return (false, new LoginHandlerResult(LoginState.Login, e.ErrorMessage));
        }
    }

    private async Task HandleLoginResultAsync(LoginHandlerResult result)
    {
        Log.Debug($"Sign-in step of {Profile.ToLogString()} ended with '{result.LoginState}'.");
        switch (result.LoginState)
        {
            case LoginState.NeedsProcessing:
                // The handler signs in off the loop; its task completes at its next state.
                _loginTask = Task.Run(_loginHandler.ProcessAsync);
                SendCurrentState();
                break;
            case LoginState.LoggingIn:
                await OnLoggedInAsync();
                break;
            case LoginState.OnBoardingOtp:
                // This must run before any new Create call: CreateOnBoardingOtp reads the current
                // LoginData, and Create replaces it.
                var onBoardingHandler = LoginHandlerFactory.CreateOnBoardingOtp(this);
                if (onBoardingHandler is null)
                {
                    // With no seed, the sign-in starts over with a fresh handler and the
                    // on-boarding failure message.
                    StartLoginRound(LoginHandlerFactory.Create(this, Profile.IdentityProvider));
                    _loginTask = _loginHandler.StartAsync(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
                }
                else
                {
                    StartLoginRound(onBoardingHandler);
                    // StartLoginRound has just set Login; switching to OnBoardingOtp keeps the
                    // automatic sign-in catch-up from replacing the OTP handler.
                    _loginState = LoginState.OnBoardingOtp;
                    // The OTP step starts at once with no error and does not go through automatic
                    // sign-in.
                    _loginTask = _loginHandler.StartAsync(null);
                }

                SendCurrentState();
                break;
            case LoginState.Setup:
                // The handler is dropped and the timer reset, so the next Setup pass contacts the
                // controller again.
                _loginHandler?.Dispose();
                _loginHandler = null;
                _loginTask = null;
                _loginState = LoginState.Setup;
                _setupRetryTimer.Reset();
                break;
            default:
                // Any other result starts a new round at once with its error. Because the task is
                // set directly, automatic sign-in is not tried again.
                StartLoginRound(LoginHandlerFactory.Create(this, Profile.IdentityProvider));
                _loginTask = _loginHandler.StartAsync(result.ErrorMessage);
                SetStatus(ConnectionStatus.WaitingForLogin);
                break;
        }
    }

    private async Task OnLoggedInAsync()
    {
        Log.Info($"Signed in to {Profile.ToLogString()}.");
        _loginState = LoginState.LoggingIn;
        _loginTask = null;
        SessionDetailsHandler.SetErrorMessage(null);
        // Built with the controller address of the last successful Setup.
        _controllerLogic = new ControllerLogic(_controllerUrl, Profile.IdentityProvider, _controllerApi, _userActionLifeCycleLogic,
            _tokenProvider, _certificateProvider, _siteStatusProvider, DeviceClaimsUpdateSeconds);
        // Only recorded; ProcessAsync carries out the logout once the pass's step has returned.
        _controllerLogic.OnLogout += (removeCredentials, errorMessage) => _requestedLogout = (removeCredentials, errorMessage);
        _controllerLogic.OnCollectiveFailoverTriggered += Failover;
        SetStatus(ConnectionStatus.LoggedIn);

        // Messages collected during sign-in are shown once after it. A failing one is logged and
        // skipped, and the list is cleared so none is shown twice.
        foreach (var consumable in _loginData.Consumables)
        {
            try
            {
                await _userActionLifeCycleLogic.ConsumeAsync(consumable);
            }
            catch (Exception e)
            {
                Log.Error($"A sign-in message could not be shown: {e.Message}");
            }
        }

        _loginData.Consumables.Clear();
    }

    private async Task ProcessLoggedInAsync(Time currentTime)
    {
        try
        {
            // Any exception other than ApiVersionIncompatibleException leaves the pass from here.
            await _controllerLogic.ProcessAsync(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Controller of {Profile.ToLogString()} is no longer compatible: {e.Message}");
            // The logout keeps the remembered credentials and happens at the end of this pass;
            // network and sites are skipped until then.
            _requestedLogout = (false, new ErrorMessage(DisplayMessages.ApiIncompatibleError));
            return;
        }

        // The device network check may suspend or resume this session through its events, so it
        // runs before the sites are processed.
        _deviceNetworkLogic?.Process(currentTime);
        // Without sites, or while suspended, the status stays LoggedIn.
        if (_sites is null || IsSuspended)
        {
            return;
        }

        var deployed = await _sites.ProcessAsync(currentTime);
        // Example: false before and true now sets Connected; true before and false now drops back
        // to LoggedIn.
        if (deployed != _sitesDeployed)
        {
            _sitesDeployed = deployed;
            SetStatus(deployed ? ConnectionStatus.Connected : ConnectionStatus.LoggedIn);
        }
    }

    /// <summary>
    /// Builds the login data of a new sign-in attempt and the handlers over it (used by
    /// LoginHandlerFactory).
    /// </summary>
    internal LoginHandlerContext CreateLoginHandlerContext(IdentityProvider identityProvider)
    {
        // Each new handler gets fresh LoginData; OnLoggedInAsync and the on-boarding handler use
        // whatever was built last.
        _loginData = new LoginData(identityProvider, _controllerUrl);
        return new LoginHandlerContext(_actionCenter, _appSettings, _loginData, _controllerLoginApi, _rememberedCredentials, Profile.ExtractedId,
            _secureStorage, _userActionLifeCycleLogic.ProviderHandlerFactory, _clientCertificateStore);
    }

    /// <summary>
    /// The same parts as CreateLoginHandlerContext, but it keeps the current LoginData, so the
    /// on-boarding handler sees the seed and message of the step before.
    /// </summary>
    internal LoginHandlerContext CurrentLoginHandlerContext =>
        new(_actionCenter, _appSettings, _loginData, _controllerLoginApi, _rememberedCredentials, Profile.ExtractedId,
            _secureStorage, _userActionLifeCycleLogic.ProviderHandlerFactory, _clientCertificateStore);

    public async Task SuspendAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Suspend waits for any running pass to finish first.
            await SetSuspendedAsync(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Resume()
    {
        // Resume blocks its calling thread until the semaphore is free.
        _gate.Wait();
        try
        {
            SetSuspendedAsync(false).GetAwaiter().GetResult();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Suspending takes the sites down; after a resume the next pass deploys them again.
    /// </summary>
    private async Task SetSuspendedAsync(bool suspended)
    {
        // Resuming does not deploy here; the next signed-in pass sees IsSuspended false and lets
        // the sites hook deploy again.
        IsSuspended = suspended;
        _siteStatusProvider.Suspended = suspended;
        if (suspended)
        {
            await UndeploySitesAsync();
        }

        Log.Info($"{Profile.ToLogString()} {(suspended ? "suspended" : "resumed")}.");
        SendCurrentState();
    }

    public bool IsLicenseExpiredErrorMessage()
    {
        const int licenseStatusCode = 402;
        // True when the session error or any pending login action carries code 402.
        return SessionDetailsHandler.SessionDetails.ErrorMessage?.Code == licenseStatusCode ||
               _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>().Any(a => a.ErrorMessage?.Code == licenseStatusCode);
    }

    public void ClearLoginErrorMessage()
    {
        // Clears the error on every pending login action, as well as the session error.
        foreach (var loginAction in _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>())
        {
            loginAction.RemoveErrorMessage();
        }

        SessionDetailsHandler.SetErrorMessage(null);
        SendCurrentState();
    }

    /// <summary>
    /// Forgets whether the sites were up, so after a profile switch the next pass sets Connected or LoggedIn anew.
    /// </summary>
    public void ResetAllSitesDownTimeStamp()
    {
        // Only the flag is cleared; the next signed-in pass sets the status again from the sites'
        // answer.
        _sitesDeployed = false;
    }

    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        _gate.Wait();
        try
        {
            LogoutInternal(removeCredentials, errorMessage);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Signs out of the controller, takes the sites down and clears the tokens, then starts again
    /// from Setup (the controller is contacted anew) with the logout reason on the login action.
    /// Automatic sign-in stays off until the client restarts.
    /// </summary>
    private void LogoutInternal(bool removeCredentials, ErrorMessage errorMessage)
    {
        Log.Info($"Logging out of {Profile.ToLogString()}.");
        // Blocks automatic sign-in for the rest of this object's life, so a logout is not followed
        // by an immediate silent sign-in.
        _autoLoginBlocked = true;
        // Waits synchronously, because the caller already holds the semaphore and must not release
        // it while the sites come down.
        UndeploySitesAsync().GetAwaiter().GetResult();
        _controllerLogic?.Dispose();
        _controllerLogic = null;
        _loginHandler?.Dispose();
        _loginHandler = null;
        _loginTask = null;
        _controllerLoginApi.CleanUp();
        if (removeCredentials)
        {
            // Remembered credentials are removed only when asked, keyed by the profile's
            // ExtractedId.
            _rememberedCredentials.Remove(Profile.ExtractedId);
        }

        // Drops pending user actions of every IUserAction type, so no request outlives the logout.
        _userActionLifeCycleLogic.RemoveRequests(typeof(IUserAction));
        _logoutErrorMessage = errorMessage;
        _loginState = LoginState.Setup;
        // Back to Setup with a reset timer: the controller is contacted again before the next
        // sign-in round.
        _setupRetryTimer.Reset();
        SetStatus(ConnectionStatus.Idle);
    }

    private async Task UndeploySitesAsync()
    {
        if (_sites is null)
        {
            return;
        }

        // Undeploys even if the flag says nothing is deployed; the status drops to LoggedIn only
        // when it was set.
        await _sites.UndeployAsync();
        if (_sitesDeployed)
        {
            _sitesDeployed = false;
            SetStatus(ConnectionStatus.LoggedIn);
        }
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.SetPortalBannerShown();
        SendCurrentState();
    }

    public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        return _userActionLifeCycleLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public void AbortPendingUserActions(Type userActionType)
    {
        _userActionLifeCycleLogic.RemoveRequests(userActionType);
    }

    /// <summary>
    /// Writes the session's state (no secrets) next to the logs being packed.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        // Makes the id usable as a file name, e.g. 'vpn.example.com:8443/Office' becomes
        // 'vpn_example_com_8443_Office'.
        var name = string.Concat(Profile.ExtractedId.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        var lines = new[]
        {
            $"Profile: {Profile.Name} ({Profile.ExtractedId})",
            $"Identity provider: {Profile.IdentityProviderName} ({Profile.IdentityProvider?.GetType().Name ?? "not known yet"})",
            $"Group: {Profile.Grouping?.Name ?? "-"} weight {Profile.Grouping?.Weight.ToString() ?? "-"}",
            $"State: {_loginState}, status: {ConnectionStatus}, suspended: {IsSuspended}",
            $"Unavailable since: {(UnavailableAt == DateTimeOffset.MaxValue ? "-" : UnavailableAt.ToString("O"))}",
            $"Error: {SessionDetailsHandler.SessionDetails.ErrorMessage?.Message ?? "-"}",
            $"Claims token id: {_tokenProvider.ClaimsToken?.Info?.TokenId ?? "-"}",
            $"Entitlement tokens: {_tokenProvider.AuthorizationData?.Tokens?.Count ?? 0}",
        };
        // One file per profile; a later call overwrites it.
        File.WriteAllLines(Path.Combine(systemTempDir, $"session-{name}.txt"), lines);
    }

    /// <summary>
    /// Tries a TCP connection to the controller; a failure marks the session unavailable.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken)
    {
        // The probe reads host and port from the profile each time, independent of the address
        // from the last Setup.
        var uri = new ControllerUrl(Profile.ControllerHost).Url;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Both the caller's token and the 2-second limit end the connect.
        timeout.CancelAfter(ProbeTimeoutMs);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(uri.Host, uri.Port, timeout.Token);
            // A successful connect clears the unavailability.
            UnavailableAt = DateTimeOffset.MaxValue;
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller is passed on; only the own timeout counts as unavailable.
            throw;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // A timeout or socket error marks the session unavailable.
            MarkUnavailable();
            return false;
        }
    }

    private void Failover()
    {
        MarkUnavailable();
        OnCollectiveFailoverTriggered?.Invoke();
    }

    private void MarkUnavailable()
    {
        // Only the first failure sets the time, so repeated failures do not move it.
        if (UnavailableAt == DateTimeOffset.MaxValue)
        {
            UnavailableAt = DateTimeOffset.UtcNow;
        }
    }

    private void SetStatus(ConnectionStatus status)
    {
        // An unchanged status is neither logged nor pushed to the UI.
        if (_connectionStatus == status)
        {
            return;
        }

        Log.Debug($"{Profile.ToLogString()}: {_connectionStatus} -> {status}");
        _connectionStatus = status;
        SendCurrentState();
    }

    private void SetSessionError(ErrorMessage errorMessage)
    {
        // The state is pushed only when the error's message or code actually changed.
        if (SessionDetailsHandler.SetErrorMessage(errorMessage))
        {
            SendCurrentState();
        }
    }

    private void SendCurrentState()
    {
        _actionCenter.SendCurrentState();
    }

    public void Dispose()
    {
        _gate.Wait();
        try
        {
            // A second Dispose returns at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Unsubscribed first, so no failover arrives while the other parts are being disposed.
            _controllerLoginApi.OnCollectiveFailoverTriggered -= Failover;
            _sites?.Dispose();
            _deviceNetworkLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginHandler?.Dispose();
            // The session disposes the controller login API it was given, so that API is not used
            // after this.
            _controllerLoginApi.Dispose();
            _actionCenter.RemoveRequests(typeof(IUserAction), false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
