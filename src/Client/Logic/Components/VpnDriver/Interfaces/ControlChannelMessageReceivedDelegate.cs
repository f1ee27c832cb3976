/*
 * Delivers a site's message, which may be string, JSON node or object.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
