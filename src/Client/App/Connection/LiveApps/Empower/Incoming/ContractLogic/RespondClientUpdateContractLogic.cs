/*
 * Marks the pending NewClientUpdateAction with the id as informed and sends its update link as a
 * web link when one is set. It then removes the action from the action center.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user saw the new client version: its download page opens in the browser.
/// </summary>
public class RespondClientUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<NewClientUpdateAction>(statusProvider, Contract.Id);
        action.IsInformed = true;
        // A null or empty link skips the browser step, but the action is still removed.
        if (!string.IsNullOrEmpty(action.UpdateLink))
        {
            statusProvider.ActionCenter.SendWeblink(action.UpdateLink);
        }

        statusProvider.ActionCenter.RemoveRequest(action, true);
        return null;
    }
}
