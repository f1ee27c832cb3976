/*
 * Submits the UI's security-key sign-in through the pending on-boarding OTP action, with no PIN;
 * when no such action is pending, the UI gets the refusal message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the security key (on-boarding OTP of kind FIDO2).
/// </summary>
public class LoginMfaFido2ContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<OnBoardingOtpAction>(statusProvider, "No security key is asked.");
        // Drops any PIN left from an earlier attempt.
        action.Fido2Pin = null;
        action.SubmitWithProcessing();
        return null;
    }
}
