/*
 * Fills the username and password from the configuration manager's stored credentials, then
 * submits with remember-me on and stored credentials off.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public SecureBytes Password { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        // Null credentials still lead to a submit, with Username and Password both null.
        var credentials = configurationManager.GetCredentials();
        Username = credentials?.Username;
        Password = credentials?.SecurePassword?.Clone();
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
