/*
 * Exception whose message defaults to a fixed missing-entitlement text.
 */
namespace Shared.Client.Logic.Exceptions;

public class NoEntitlementException(string message = "No entitlement token was issued.") : Exception(message);
