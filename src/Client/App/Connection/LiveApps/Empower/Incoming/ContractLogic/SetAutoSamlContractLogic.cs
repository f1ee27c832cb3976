/*
 * Stores the AutoSaml flag the UI sent through StatusProvider.SetAutoSaml and returns null, which
 * ContractResponse reports as success without a value.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        return null;
    }
}
