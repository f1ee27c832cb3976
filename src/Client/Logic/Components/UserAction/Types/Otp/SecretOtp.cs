namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A new TOTP secret for the user's authenticator app (also as barcode and otpauth:// URL).
/// </summary>
public record SecretOtp(string Secret, string Barcode, string OtpAuthUrl, string InputType) : IOtpSeed;
