using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks for an OTP (a code, a push approval or the security key) to answer a gateway's remedy or to renew the sign-in.
/// </summary>
public class MfaAction(string id, string message, string groupId, IOtpSeed seed) : UserAction(id, message, null, groupId, false)
{
    [IgnoreDataMember]
    public IOtpSeed Seed { get; } = seed;

    public string InputType => Seed.InputType;

    public string Secret => (Seed as SecretOtp)?.Secret;

    public string OtpAuthUrl => (Seed as SecretOtp)?.OtpAuthUrl;

    public bool Push => Seed is PushOtp;

    public bool FIDO2 => Seed is FIDO2Otp;

    public bool FIDO2PinRequired => FIDO2 && FIDO2Otp.PinRequired;

    public bool WaitingPush { get; set; }

    public string Otp { get; set; }

    public string Fido2Pin { get; set; }

    /// <summary>
    /// The OTP to send for the answer given.
    /// </summary>
    public string Answer() => Seed.Answer(Otp, Fido2Pin);

    public override string Type => "mfa";
}
