/*
 * Immutable pair of the next LoginState and an optional error that completes a login handler's
 * task; ErrorMessage stays null unless one is passed.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders.MfaProviders;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class LoginHandlerResult
    {
        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }

        public ErrorMessage ErrorMessage { get; }
        public LoginState LoginState { get; }
    }
}
