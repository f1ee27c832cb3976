/*
 * Reports a control channel error for one site; open channels close.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ControlChannelErrorReceivedDelegate(string siteId);
