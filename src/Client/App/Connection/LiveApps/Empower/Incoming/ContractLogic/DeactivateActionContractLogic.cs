/*
 * Clears the Active flag of the pending UserAction with the id and removes the action only when it
 * is dismissible. It then sends the current state to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The UI closed the action: a dismissible one goes, another stays pending.
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : ContractLogic<UserActionContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<UserAction>(statusProvider, Contract.Id);
        action.Active = false;
        if (action.Dismissible)
        {
            statusProvider.ActionCenter.RemoveRequest(action, true);
        }

        // Sent in both cases, because the Active flag changed even when the action stays pending.
        statusProvider.SendCurrentState();
        return null;
    }
}
