/*
 * Uses the same pending OnBoardingOtpAction as the code sign-in but fills Fido2Pin instead of Otp
 * from the contract's Pin, then submits with processing.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the security key and its PIN.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : ContractLogic<LoginMfaCodeContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // Only the error text differs from the code sign-in when nothing is pending.
        var action = FindPending<OnBoardingOtpAction>(statusProvider, "No security key is asked.");
        action.Fido2Pin = Contract.Pin;
        action.SubmitWithProcessing();
        return null;
    }
}
