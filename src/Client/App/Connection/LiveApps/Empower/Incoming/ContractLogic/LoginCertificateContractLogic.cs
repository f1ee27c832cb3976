using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Chooses the client certificate of the pending certificate sign-in by its thumbprint (SHA-1 hex; case, spaces and
/// colons do not matter) and submits: the sign-in asks for the PIN, or signs in with a cached one.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<CertificateLoginAction>(statusProvider, "No sign-in with a certificate is pending.");
        string thumbprint = (Contract.Thumbprint ?? "").Replace(":", "").Replace(" ", "").ToUpperInvariant();
        action.SetCertificateThumbprint(thumbprint);
        if (action.SelectedCertificate == null)
        {
            throw new ErrorMessageException("No client certificate has this thumbprint.");
        }

        action.SubmitWithProcessing();
        return null;
    }
}
