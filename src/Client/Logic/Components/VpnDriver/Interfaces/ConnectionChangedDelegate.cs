/*
 * Signature of the driver's OnConnectionChanged event, passing the connected flag.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ConnectionChangedDelegate(bool connected);
