/*
 * Submits the pending EnterPasswordCertificateAction with the contract's id without setting
 * anything on it. An unknown id, or an action of another class, throws ErrorMessageException.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the certificate again for a gateway.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindById<EnterPasswordCertificateAction>(statusProvider, Contract.Id).Submit();
        return null;
    }
}
