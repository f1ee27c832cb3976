/*
 * Finds the pending EnterPasswordCertificatePinAction by id, sets its Pin from the contract and
 * submits it. Pin is set before Submit so the submitted action carries it; an unknown id throws
 * ErrorMessageException.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the certificate again for a gateway, with its PIN.
/// </summary>
public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<EnterPasswordCertificatePinAction>(statusProvider, Contract.Id);
        action.Pin = Contract.Pin;
        action.Submit();
        return null;
    }
}
