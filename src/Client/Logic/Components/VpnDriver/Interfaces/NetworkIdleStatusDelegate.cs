/*
 * Signature of the driver's OnNetworkIdleStatus event, passing the idle flag.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void NetworkIdleStatusDelegate(bool idle);
