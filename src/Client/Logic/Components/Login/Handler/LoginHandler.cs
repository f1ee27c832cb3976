/*
 * Base for login handlers that exchange one ILoginAction with the action center and report the
 * outcome through a TaskCompletionSource. StartAsync subscribes to the action's input and cancel
 * events and shows the action. Each user input completes the task with NeedsProcessing.
 * ProcessAsync then creates a fresh task source, runs HandleInputAsync and waits for the next
 * result. Finish unsubscribes, runs CleanUp, removes the request and completes the task.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class LoginHandler<T> : ILoginHandler, IDisposable where T : class, ILoginAction, new()
    {
        protected readonly IActionCenter ActionCenter;

        private readonly T _loginAction;
        /// <summary>
        /// Completed by RequireProcessing or Finish. TrySetResult keeps the first result, and
        /// ProcessAsync replaces the source before each pass.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        protected LoginHandler(IActionCenter actionCenter)
        {
            ActionCenter = actionCenter;
            _loginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// While set, RequestNewInput sends only requests marked authenticating.
        /// </summary>
        protected bool AutoLoginOngoing;

        protected abstract bool CanAutoLogin(bool allowAutoLogin);

        protected abstract Task HandleInputAsync(T action);
        protected abstract void HandleCancel(T action);

        protected abstract void DefaultActionData(T action);

        protected abstract void RemoveErrorMessages(T action);

        public async Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin)
        {
            LoginHandlerResult loginResult = null;
            if (!CanAutoLogin(allowAutoLogin))
            {
                Log.Debug("Autologin not possible");
                return (false, loginResult);
            }

            AutoLoginOngoing = true;
            DefaultActionData(_loginAction);
            _loginAction.SetAutoLoginOngoingIfApplicable(true);
            // Passing authenticating lets this request through despite AutoLoginOngoing.
            RequestNewInput(_loginAction, true);
            try
            {
                await HandleInputAsync(_loginAction);
            }
            finally
            {
                // Also when the input pass throws, so later input requests reach the UI again.
                AutoLoginOngoing = false;
                _loginAction.SetAutoLoginOngoingIfApplicable(false);
            }
            // If the pass neither finished nor asked for processing, auto login failed, and the
            // login screen is reported with the action's error.
            if (!_taskSource.Task.IsCompleted)
            {
                Log.Debug("Task could not complete on autologin");
                loginResult = new LoginHandlerResult(LoginState.Login, _loginAction.ErrorMessage);
                return (false, loginResult);
            }

            try
            {
                loginResult = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{loginResult}'");
                // NeedsProcessing counts as failure, for example when a provider called back
                // during the pass. Results such as LoggingIn or OnBoardingOtp count as success.
                return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
            }
            catch (TaskCanceledException)
            {
                return (false, loginResult);
            }
        }

        public Task<LoginHandlerResult> StartAsync()
        {
            DefaultActionData(_loginAction);
            _loginAction.OnUserInput += HandleLoginActionInput;
            _loginAction.OnCancel += HandleLoginActionCancel;
            RequestNewInput(_loginAction);
            // Cleared after the request, so later requests from this handler carry no logout
            // message.
            _loginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
        {
            Log.Info($"User input required for '{GetType().Name}'.");
            _loginAction.ErrorMessage = errorMessage;
            _loginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync()
        {
            RemoveErrorMessagesInternal(_loginAction);
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
            await HandleInputAsync(_loginAction);
            // Waits until Finish or RequireProcessing runs, which may happen only after further
            // user input events.
            return await _taskSource.Task;
        }

        private void HandleLoginActionInput()
        {
            // A request to go back to the plain login ends this handler with LoginState.Login.
            if (_loginAction.GoToLogin)
            {
                Finish(LoginState.Login);
                return;
            }

            Log.Debug($"Process new action data");

            // Input is shown as authenticating and handed to the caller as NeedsProcessing, so the
            // actual handling runs in ProcessAsync.
            RequestNewInput(_loginAction, true);
            RequireProcessing();
        }

        protected void RequireProcessing()
        {
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleLoginActionCancel()
        {
            Log.Debug($"Process cancel for action");
            RequestNewInput(_loginAction, true);
            HandleCancel(_loginAction);
        }

        public virtual void Dispose()
        {
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state)
        {
            Finish(new LoginHandlerResult(state));
        }

        /// <summary>
        /// Unsubscribing first keeps further input or cancel events from reaching a finished
        /// handler.
        /// </summary>
        protected void Finish(LoginHandlerResult result)
        {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");
            _loginAction.OnUserInput -= HandleLoginActionInput;
            _loginAction.OnCancel -= HandleLoginActionCancel;
            CleanUp(_loginAction);
            ActionCenter.RemoveRequest(_loginAction, true);
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action)
        {
        }

        protected void RequestNewInput(T action, bool authenticating = false)
        {
            // During auto login, only authenticating requests reach the action center.
            if (AutoLoginOngoing && !authenticating)
            {
                Log.Debug($"No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");

            action.Authenticating = authenticating;
            ActionCenter.RequestNewInput(action);
        }

        private void RemoveErrorMessagesInternal(T action)
        {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }
}
