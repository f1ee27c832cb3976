/*
 * Submits the pending UserAction with the id only when its type is displayMessage or
 * passwordExpiration. Any other type throws ErrorMessageException even when the id matches, so
 * this request cannot answer other prompts.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Dismisses a message (a gateway's message, the password warning).
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindById<UserAction>(statusProvider, Contract.Id, "displayMessage", "passwordExpiration").Submit();
        return null;
    }
}
