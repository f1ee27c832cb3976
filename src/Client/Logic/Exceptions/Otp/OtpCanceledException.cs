namespace Shared.Client.Logic.Exceptions.Otp;

/// <summary>
/// An OTP validation that was canceled while it waited (push approval).
/// </summary>
public class OtpCanceledException : Exception
{
}
