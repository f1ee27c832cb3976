/*
 * Passes the AutoStart flag from the request to StatusProvider.SetAutoStart; the null return
 * reaches the UI as a successful ContractResult with no value.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogic<SetAutoStartContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        return null;
    }
}
