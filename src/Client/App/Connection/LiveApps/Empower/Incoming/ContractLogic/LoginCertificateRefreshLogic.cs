using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the client certificates of the pending certificate sign-in again (a certificate was added or removed).
/// </summary>
public class LoginCertificateRefreshLogic(LoginCertificateContract contract) : ContractLogic<LoginCertificateContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<CertificateLoginAction>(statusProvider, "No sign-in with a certificate is pending.");
        action.Refresh = Contract.Refresh;
        action.Submit();
        return null;
    }
}
