/*
 * Looks up the pending MessageOfTheDayAction by the contract's Id and submits it; there is no
 * value to return.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Dismisses the message of the day.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : ContractLogic<MessageOfTheDayContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindById<MessageOfTheDayAction>(statusProvider, Contract.Id).Submit();
        // ContractResponse turns this null into ContractResult.Ok(null).
        return null;
    }
}
