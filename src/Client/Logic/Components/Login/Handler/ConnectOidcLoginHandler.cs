/*
 * Drives an OIDC sign-in: it loads a stored refresh token into the action, fetches provider
 * details when no tokens are held, and tries the controller login with whatever tokens are
 * present. When that fails, it creates a provider handler and calls RenewToken. The handler's
 * callback sets _tryProviderLogin and requests processing, so a second HandleInputAsync pass
 * validates the new tokens. The fields _providerHandler, _tryProviderLogin, _switchUser and
 * _blockRetry carry state between passes. CleanUp, CleanProviderHandler and a delayed task reset
 * them.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ProviderHandlerFactory _factory;
        private readonly OidcProvider _provider;

        /// <summary>
        /// Set while a provider sign-in started by RenewToken is open. Together with
        /// action.LoginInProgress, it selects the Retry branch in HandleInputAsync.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// True once the provider handler has called back. A validation that fails on the next pass
        /// is then final and reports PleaseContactYourAdministrator.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Switch-user request copied off the action. It is passed to Retry and RenewToken, and
        /// only CleanProviderHandler clears it.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// Set around RenewToken and cleared one second later, so an input pass arriving in between
        /// does not call Retry on the handler just created.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(IActionCenter actionCenter, AppSettings appSettings, LoginData loginData,
            ControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ProviderHandlerFactory factory)
            : base(actionCenter, appSettings, loginData, controllerLoginApi)
        {
            _secureStorage = secureStorage;
            _factory = factory;
            // Construction fails with InvalidIdentityProvider unless the login data holds an
            // OidcProvider.
            _provider = loginData.IdentityProvider as OidcProvider ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // A cancel is ignored while a provider result is being processed or when no provider
            // sign-in is running.
            if (_tryProviderLogin || !action.LoginInProgress)
            {
                return;
            }

            // User canceled, stop and show login
            CleanProviderHandler();
            action.LoginInProgress = false;
            RequestNewInput(action);
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                // If nothing is stored for this provider name, the ?. accesses leave Username and
                // RefreshToken null. A FormatException skips all three assignments, including
                // Provider.
                var refreshToken = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
                action.Username = refreshToken?.Username;
                action.Provider = _provider.Name;
                _provider.RefreshToken = refreshToken?.RefreshToken;
            }
            catch (FormatException)
            {
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            // Unlike CleanProviderHandler, this resets _tryProviderLogin but keeps _switchUser.
            // Finish calls it, so a successful validation clears the flag before HandleInputAsync
            // reads it again.
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

        /// <summary>
        /// Nothing extra to clear, because ProcessAsync nulls ErrorMessage before calling this.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            // Re-requests input with authenticating set, which RequestNewInput lets through during
            // auto login. The callers then rethrow, so the exception leaves AutoLoginAsync after
            // its finally has reset the flag.
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // Details are fetched only without tokens; with tokens the login is validated
                // directly.
                if (!_provider.HasTokens)
                {
                    var providerNameObject = FetchProviderDetails();
                    _provider.UpdateDetails(providerNameObject);
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto login, the pass continues with the error on the action. With no
                // tokens, ValidateLoginAsync returns false without touching it, and the HasError
                // check below returns to the login screen.
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // Switching user drops the stored refresh token and username so the earlier account is
            // not reused. The flag is kept for Retry and RenewToken until the provider handler is
            // cleaned up, and reset on the action so it is consumed once.
            if (action.SwitchUser)
            {
                _provider.RefreshToken = null;
                action.Username = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // Retry reuses the open provider sign-in instead of starting another. It requires that
            // no RenewToken happened in the last second and that no provider result is pending.
            if (!_blockRetry && _providerHandler is not null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);

                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }

                return;
            }

            Log.Debug($"providerHandler is null: {_providerHandler is null}");

            // ValidateLoginAsync runs on every pass that gets here, even while a handler exists. A
            // new sign-in starts only if validation fails, no provider result is pending and no
            // handler is open.
            if (!await ValidateLoginAsync(action)
                && !_tryProviderLogin
                && _providerHandler is null)
            {
                // A validation error returns to the login screen, except during auto login, where
                // the provider sign-in is started anyway.
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _factory.CreateProviderHandler(_provider, false);

                try
                {
                    _blockRetry = true;
                    // When RenewToken returns true, the handler is dropped and the login validated
                    // at once. Success returns, and failure clears LoginInProgress. Otherwise
                    // HandleHandlerInput is called back later.
                    if (_providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance, _switchUser, AutoLoginOngoing))
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        if (await ValidateLoginAsync(action))
                        {
                            return;
                        }

                        action.LoginInProgress = false;
                    }

                    // We need to clear the block retry flag but also avoiding double login
                    Task.Delay(1000)
                        .ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

                    // Without a refresh token the username is cleared, so no earlier account is
                    // shown.
                    if (string.IsNullOrEmpty(_provider.RefreshToken))
                    {
                        action.Username = null;
                    }
                }
                catch (IOErrorMessageException e)
                {
                    // Outside auto login, a failed RenewToken ends the sign-in: the in-progress
                    // flag, username and handler are cleared, and the error stays for the login
                    // screen.
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        HandleExceptionsThatCanBeRetried(action);
                        throw;
                    }

                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                // Reached only while _tryProviderLogin is still set, which means validation did
                // not Finish. The received tokens are discarded, and any more specific error is
                // kept.
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;

                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _provider.DiscardToken(false);
                RequestNewInput(action);
            }
        }

        private void HandleHandlerInput(ExternalLoginAction action)
        {
            // Callback given to RenewToken. It flags the provider result, drops the handler and
            // completes the pending task with NeedsProcessing, so HandleInputAsync runs again with
            // the new tokens.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            // Clearing _switchUser here limits a switch-user request to one provider sign-in.
            _switchUser = false;
        }

        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            // Without tokens, no login call is made and no error is set.
            if (!_provider.HasTokens)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            try
            {
                await LoginAsync();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                try
                {
                    // Onboarding may report a username the ID token lacked. Login is tried again
                    // with it, and recursion stops once _provider.Username holds a value.
                    if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info($"Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = e.Username;
                        return await ValidateLoginAsync(action);
                    }

                    // Otherwise onboarding moves to the OTP step. An ErrorMessageException from
                    // seed setup or from the retried login returns false with that error.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException ex)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    return false;
                }
            }
            catch (IOErrorMessageException e)
            {
                // During auto login this rethrows after re-requesting input; otherwise the caller
                // gets false with the error set.
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }

                return false;
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                return false;
            }
        }
    }
}
