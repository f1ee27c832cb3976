namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's OTP is set up already: only the code is asked.
/// </summary>
public record NoSeed(string InputType) : IOtpSeed;
