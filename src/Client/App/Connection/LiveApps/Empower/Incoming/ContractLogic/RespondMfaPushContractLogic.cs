using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an MFA request by approving the push; the approval is waited for in the background.
/// </summary>
public class RespondMfaPushContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<MfaAction>(statusProvider, Contract.Id);
        action.WaitingPush = true;
        action.Submit();
        return null;
    }
}
