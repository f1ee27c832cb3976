namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The controller pushes an approval request to the user's phone and answers once approved (within Timeout).
/// </summary>
public record PushOtp(bool SendPassword, int Timeout) : IOtpSeed
{
    public const string PushAnswer = "push";

    public string Answer(string code, string fido2Pin) => SendPassword && !string.IsNullOrEmpty(code) ? code : PushAnswer;
}
