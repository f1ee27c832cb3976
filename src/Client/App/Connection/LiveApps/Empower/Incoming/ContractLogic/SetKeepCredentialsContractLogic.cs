/*
 * Forwards the request's KeepCredentials flag to StatusProvider.SetKeepCredentials without a check
 * of its own; the null return becomes a successful ContractResult with no value.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogic<SetKeepCredentialsContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetKeepCredentials(Contract.KeepCredentials);
        return null;
    }
}
