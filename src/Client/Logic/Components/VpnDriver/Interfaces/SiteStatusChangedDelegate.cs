/*
 * Passes every site's status and the ip4 and ip6 strings.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);
