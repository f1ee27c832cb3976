using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of POST /authentication/ (and the on-boarding OTP calls). Each identity provider fills its own fields.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public DeviceInfo Device { get; set; }

    public string OnBoardingCookie { get; set; }

    public OnBoardingOtp Otp { get; set; }
}
