namespace Shared.Client.Logic.Exceptions;

public class OnBoardingOtpException : System.Exception
{
    public string OtpMessage { get; set; }

    public string Username { get; set; }
}
