/*
 * Adds remember-me, stored-credential and auto-login flags that every authentication login action
 * carries on top of LoginAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
    public bool RememberMe { get; set; }
    protected AuthenticationLoginAction() { }

    public bool UseStoredCredentials { get; set; }
    public bool AutoLoginOngoing { get; set; }
}
