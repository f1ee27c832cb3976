using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in by approving the push on the phone; the sign-in waits for it (cancelLogin stops waiting).
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<OnBoardingOtpAction>(statusProvider, "No push approval is offered.");
        action.WaitingPush = true;
        action.SubmitWithProcessing();
        return null;
    }
}
