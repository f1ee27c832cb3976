namespace Shared.Client.Logic.Components.UserAction.Types;

public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; }

    public string Otp { get; }

    public string State { get; }

    public int Timeout { get; }
}
