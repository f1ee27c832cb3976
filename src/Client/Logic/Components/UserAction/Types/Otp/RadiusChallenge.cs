namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A RADIUS challenge: its message is shown, its State goes back with the answer.
/// </summary>
public record RadiusChallenge(string Message, string State, int Timeout, string InputType) : IOtpSeed;
