namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A user-facing failure caused by the network or an unreachable controller.
/// </summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);
