/*
 * Puts the contract's Pin into the Otp of the pending OnBoardingOtpAction and submits it with
 * processing. When no such action is pending, an ErrorMessageException carries the message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the code of the on-boarding OTP.
/// </summary>
public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindPending<OnBoardingOtpAction>(statusProvider, "No one-time password is asked.");
        // The contract's Pin field carries the one-time code.
        action.Otp = Contract.Pin;
        action.SubmitWithProcessing();
        return null;
    }
}
