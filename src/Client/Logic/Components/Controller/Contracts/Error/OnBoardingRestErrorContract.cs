/*
 * Error body of on-boarding calls: a message, the username, and whether an OTP is required, with
 * an OTP message.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }

    public string OtpMessage { get; set; }

    public string Username { get; set; }

    public string Message { get; set; }
}
