/*
 * An exception that carries only a message, for an operation that failed.
 */
namespace Shared.Base.Exceptions;

public class OperationFailedException(string message) : Exception(message);
