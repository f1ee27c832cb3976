/*
 * Forwards the UI's locale, OS, device id, browser details and host to
 * StatusProvider.SetSystemInformation, with null in the third argument, which this request has no
 * field to fill.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogic<SetSystemInformationContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetSystemInformation(Contract.Locale, Contract.Os, null, Contract.DeviceId, Contract.Browser, Contract.Host);
        return null;
    }
}
