namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class PushOtp : IOtpSeed
{
    public PushOtp(bool sendPassword, int timeout) { }
}
