namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller asks for a one-time password to on-board the user.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public OnBoardingOtpException() : base("On-boarding with a one-time password is required.")
    {
    }

    public string OtpMessage { get; set; }

    public string Username { get; set; }
}
