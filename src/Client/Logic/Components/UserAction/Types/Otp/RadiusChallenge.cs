namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge : IOtpSeed
{
    public RadiusChallenge(string responseMessage, string state, int timeout, string inputType) { }
}
