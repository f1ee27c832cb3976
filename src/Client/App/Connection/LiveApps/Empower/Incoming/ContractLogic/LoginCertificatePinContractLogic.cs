/*
 * Works on the pending CertificateLoginAction. A cancel sets the flag and submits plainly;
 * otherwise the PIN is copied into a read-only SecureString that replaces the action's previous
 * PIN before a submit with processing.
 */
using System.Security;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Enters the PIN of the chosen certificate (signs in), or with CancelPin returns to the choice of certificate.
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<CertificateLoginAction>(statusProvider, "No sign-in with a certificate is pending.");
        if (Contract.CancelPin)
        {
            action.SetCancelPin();
            action.Submit();
            return null;
        }

        var pin = new SecureString();
        // A null PIN becomes an empty SecureString rather than an error.
        foreach (char c in Contract.Pin ?? "")
        {
            pin.AppendChar(c);
        }

        pin.MakeReadOnly();
        // Any previous PIN is disposed before it is replaced.
        action.Pin?.Dispose();
        action.Pin = pin;
        action.SubmitWithProcessing();
        return null;
    }
}
