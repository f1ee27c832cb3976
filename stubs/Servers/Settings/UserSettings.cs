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

    /// <summary>
    /// The second factor: "totp" (default, from OtpSecret), "push" or "fido2".
    /// </summary>
    public string Mfa { get; set; }

    /// <summary>
    /// When set, each sign-in warns that the password expires in this many days.
    /// </summary>
    public int? PasswordExpiresInDays { get; set; }
}
