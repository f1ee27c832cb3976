// Stand-in controller: a user it accepts.
namespace Servers.Settings;

public class UserSettings
{
    public string Username { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// The provider the user belongs to; null: every credentials provider.
    /// </summary>
    public string IdentityProvider { get; set; }

    public string DistinguishedName { get; set; }

    /// <summary>
    /// Base32 TOTP secret for OTP (MFA and on-boarding).
    /// </summary>
    public string OtpSecret { get; set; }

    /// <summary>
    /// The first sign-in of a device needs an OTP from OtpSecret.
    /// </summary>
    public bool OnBoardingOtp { get; set; }
}
