using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Dismisses the notice that an app cannot be opened.
/// </summary>
public class RespondUnsupportedShortcutContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Answer(statusProvider, Contract.Id, AppTriggeredContractLogic.UnsupportedShortcut, null);
    }
}
