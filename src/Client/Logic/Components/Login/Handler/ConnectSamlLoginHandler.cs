/*
 * Runs a SAML sign-in in two passes. HandleInputAsync first tries the controller login, and only
 * when that fails without an error does it open a provider handler through RenewToken. The
 * handler's callback sets _tryProviderLogin and requests processing, so the next pass validates
 * the new token or discards it. No refresh token is stored, there is no switch-user or retry
 * block, and a HttpSeeOtherException from login is treated as a failure without an error, which
 * lets the provider sign-in start.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _factory;
        private readonly SamlProvider _provider;
        private ProviderHandler _providerHandler;
        /// <summary>
        /// True once the SAML handler has called back. A later failed validation then ends with
        /// PleaseContactYourAdministrator.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings, LoginData loginData,
            ControllerLoginApi controllerLoginApi, ProviderHandlerFactory factory)
            : base(actionCenter, appSettings, loginData, controllerLoginApi)
        {
            _factory = factory;
            // Construction fails with InvalidIdentityProvider unless the login data holds a
            // SamlProvider.
            _provider = loginData.IdentityProvider as SamlProvider ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // A cancel is ignored while a provider result is pending or when no sign-in is
            // running.
            if (_tryProviderLogin || !action.LoginInProgress)
            {
                return;
            }

            // User canceled, stop and show login
            CleanProviderHandler();
            action.LoginInProgress = false;
            RequestNewInput(action);
        }

        /// <summary>
        /// Only the provider name is preset; no stored credentials are read.
        /// </summary>
        protected override void DefaultActionData(ExternalLoginAction action) => action.Provider = _provider.Name;

        protected override void CleanUp(ExternalLoginAction action)
        {
            // Finish calls this, so a successful validation resets _tryProviderLogin before the
            // else-if branch in HandleInputAsync reads it.
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // Details are fetched only when no token is held, and only the redirect URL is
                // taken from them.
                if (string.IsNullOrEmpty(_provider.Token))
                {
                    var providerNameObject = FetchProviderDetails();
                    _provider.RedirectUrl = providerNameObject.RedirectUrl;
                }
            }
            catch (IOErrorMessageException e)
            {
                // Outside auto login, the pass continues with this error on the action.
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

            // An open handler with a running sign-in is retried with the provider's current data
            // instead of a second handler being created.
            if (_providerHandler is not null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);

                try
                {
                    ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }

                return;
            }

            // The handler check comes first, so no controller login is tried while a SAML handler
            // is open.
            if (_providerHandler is null
                && !await ValidateLoginAsync(action)
                && !_tryProviderLogin)
            {
                // Any error here returns to the login screen, including during auto login.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = _factory.CreateProviderHandler(_provider, false);
                try
                {
                    // The boolean result is not used. The sign-in continues until
                    // HandleSamlHandlerInput is called or an exception arrives.
                    _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, false, AutoLoginOngoing);
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        // During auto login, the action is re-requested with authenticating set
                        // and the exception is rethrown, which ends AutoLoginAsync.
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw;
                    }

                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }

                RequestNewInput(action);
            }
            else if (_tryProviderLogin)
            {
                // Reached only when validation did not Finish after a provider result, so the
                // token is discarded and an error is shown.
                action.LoginInProgress = false;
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

        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            // Callback given to RenewToken. It drops the handler and completes the pending task
            // with NeedsProcessing, so HandleInputAsync runs again with the new token.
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
        }

        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            try
            {
                await LoginAsync();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // A redirect counts as not logged in and leaves ErrorMessage unset, so
                // HandleInputAsync goes on to start the provider sign-in.
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                try
                {
                    // Login is tried again with the username from onboarding, and recursion stops
                    // once _provider.Username holds a value.
                    if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info($"Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = e.Username;
                        return await ValidateLoginAsync(action);
                    }

                    // Otherwise onboarding moves to the OTP step. An ErrorMessageException here
                    // returns false with that error.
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
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = e.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                action.ErrorMessage = e.ErrorMessage;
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
