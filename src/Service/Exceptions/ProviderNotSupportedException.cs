namespace Shared.Service.Exceptions;

/// <summary>
/// Carries only a message; no inner exception can be attached.
/// </summary>
public class ProviderNotSupportedException(string message) : Exception(message);
