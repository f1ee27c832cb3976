namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// An OTP answering a remedy (State: the RADIUS challenge's; Timeout: extra seconds the controller may take).
/// </summary>
public class OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state = null, int timeout = 0)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string Otp { get; } = otp;

    public string State { get; } = state;

    public int Timeout { get; } = timeout;

    public override string ToString() => $"OTP for {RemedyProperties}";
}
