using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn;

public static class SiteConfigToDeploy
{
    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig) => throw new NotImplementedException();

    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode) => throw new NotImplementedException();
}
