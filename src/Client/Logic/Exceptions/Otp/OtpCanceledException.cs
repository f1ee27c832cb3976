namespace Shared.Client.Logic.Exceptions.Otp;

/// <summary>
/// The user stopped an OTP validation that was waiting (a push approval).
/// </summary>
public class OtpCanceledException() : Exception("The one-time password was canceled.");
