/*
 * Removes the unsupported-shortcut notices raised by AppTriggeredContractLogic, matching them by
 * that shared prompt type. It removes the notice for one app id, or for every app when the
 * contract id is null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The UI gave up opening an app (null: every app): its pending notices go.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : ContractLogic<AppCancelledContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Only prompts of the UnsupportedShortcut type are matched, so other pending prompts stay
        // even when their id equals the app id.
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<UserPromptAction>()
                     .Where(a => a.Type == AppTriggeredContractLogic.UnsupportedShortcut && (Contract.Id == null || a.Id == Contract.Id)))
        {
            statusProvider.ActionCenter.RemoveRequest(action, true);
        }

        return null;
    }
}
