/*
 * Finds the pending EnterPasswordCredentialsAction by id, sets its Password from the contract and
 * then submits it. An unknown id, or an action of another class, throws ErrorMessageException.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Enters the password again for a gateway.
/// </summary>
public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<EnterPasswordCredentialsAction>(statusProvider, Contract.Id);
        // Set before Submit so the submission carries the new password.
        action.Password = Contract.Password;
        action.Submit();
        return null;
    }
}
