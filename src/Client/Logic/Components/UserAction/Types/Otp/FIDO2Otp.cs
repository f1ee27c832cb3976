using Shared.Client.Logic.Exceptions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A challenge for the user's security key: registered (IsRegistrationFlow) or asserted.
/// </summary>
public record FIDO2Otp(string Challenge, bool IsRegistrationFlow) : IOtpSeed
{
    public static bool PinRequired => Fido2Wrapper.shim_fido2_pin_required();

    public string Answer(string code, string fido2Pin) => Fido2Wrapper.shim_fido2_sign(Challenge, fido2Pin, IsRegistrationFlow)
        ?? throw new ErrorMessageException(string.IsNullOrEmpty(fido2Pin) && PinRequired
            ? "Please enter the PIN of your security key." : "The security key refused the PIN.");
}
