/*
 * Exception whose message defaults to a fixed rejection text.
 */
namespace Shared.Client.Logic.Exceptions;

public class InvalidClaimsTokenException(string message = "The claims token was rejected.") : Exception(message);
