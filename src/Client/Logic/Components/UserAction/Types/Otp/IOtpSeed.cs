namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// What the controller said about the user's OTP before asking for one: a new secret, a RADIUS challenge, a push, a
/// FIDO2 challenge or nothing new (NoSeed).
/// </summary>
public interface IOtpSeed
{
    string InputType => null;

    string Message => null;

    string State => null;

    int Timeout => 0;

    /// <summary>
    /// The OTP to send for the user's answer: the code, or what a push or security key needs instead.
    /// </summary>
    string Answer(string code, string fido2Pin) => code;
}
