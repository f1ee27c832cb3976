/*
 * An exception with only a message, signalling that a session was not found.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public class SessionNotFoundException(string message) : Exception(message);
