/*
 * Carries a message and its inner exception; adds no members.
 */
namespace Shared.Client.Logic.Exceptions;

public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);
