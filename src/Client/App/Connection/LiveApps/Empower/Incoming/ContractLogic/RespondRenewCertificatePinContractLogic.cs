using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in with the certificate and its PIN.
/// </summary>
public class RespondRenewCertificatePinContractLogic(RespondCertificatePinContract contract) : ContractLogic<RespondCertificatePinContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Answer(statusProvider, Contract.Id, "renewCertificate", Contract.Pin);
    }
}
