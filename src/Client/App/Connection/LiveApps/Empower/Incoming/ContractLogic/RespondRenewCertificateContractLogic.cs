/*
 * Answers the pending action with the contract's Id through Answer under the tag
 * "renewCertificate" and a null value; RespondRenewCertificatePinContractLogic uses the same tag
 * with the PIN.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in with the certificate.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Answer(statusProvider, Contract.Id, "renewCertificate", null);
    }
}
