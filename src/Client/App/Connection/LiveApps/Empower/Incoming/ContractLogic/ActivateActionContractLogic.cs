/*
 * Marks the pending UserAction with the contract's id as active, then sends the current state so
 * the UI sees the change. An unknown id, or an action of another class, throws
 * ErrorMessageException.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The UI shows the action now.
/// </summary>
public class ActivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindById<UserAction>(statusProvider, Contract.Id).Active = true;
        statusProvider.SendCurrentState();
        return null;
    }
}
