using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts (or repeats) the pending SAML or OIDC sign-in for the UI that asked; its link reaches that UI (samlLink) or
/// every UI (weblink). With SwitchUser the stored OIDC refresh token and username are forgotten first.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : ContractLogic<LoginSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<ExternalLoginAction>(statusProvider, "No sign-in with an external identity provider is pending.");
        action.LiveAppInstance = Contract.LiveAppInstance;
        action.SwitchUser = Contract.SwitchUser;
        action.SubmitWithProcessing();
        return null;
    }
}
