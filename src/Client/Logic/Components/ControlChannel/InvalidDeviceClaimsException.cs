/*
 * An exception with only a message, signalling invalid device claims.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public class InvalidDeviceClaimsException(string message) : Exception(message);
