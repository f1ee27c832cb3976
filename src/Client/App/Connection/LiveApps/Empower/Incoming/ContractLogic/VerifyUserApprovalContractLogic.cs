using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The user approved the new-user on-boarding the controller asked the UI to show; it is not shown
/// again in this session.
/// </summary>
public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : ContractLogic<VerifyUserApprovalContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.ClientSettings.NewUserOnboarding = ShowOrHide.Hide;
        statusProvider.SendCurrentState();
        return null;
    }
}
