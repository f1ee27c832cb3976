/*
 * Signature of the driver's OnError event, carrying the error text.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ErrorDelegate(string error);
