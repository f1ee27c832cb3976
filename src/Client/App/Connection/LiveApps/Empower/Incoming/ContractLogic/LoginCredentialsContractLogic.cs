using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Submits username and password (or the remembered credentials) to the pending credentials sign-in.
/// The result only says the sign-in started; its outcome follows in currentState. Remembered
/// credentials are encrypted with cryptoKey (AppSettings.CryptoKey) when it is set.
/// </summary>
public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : ContractLogic<LoginCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<CredentialsLoginAction>(statusProvider, "No sign-in with username and password is pending.");
        action.Password?.Dispose();
        action.Username = Contract.Username;
        action.Password = new SecureBytes(Contract.Password);
        action.RememberMe = Contract.RememberMe;
        action.UseStoredCredentials = Contract.UseStoredCredentials;
        if (Contract.RememberMe && string.IsNullOrEmpty(cryptoKey))
        {
            Log.Debug("No crypto key is set: remembered credentials rely on the secure storage alone.");
        }

        action.SubmitWithProcessing();
        return null;
    }
}
