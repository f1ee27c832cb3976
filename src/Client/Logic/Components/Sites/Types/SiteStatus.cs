using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

public class SiteStatus
{
    public string Host { get; set; }

    public string Ip { get; set; }

    public string Status { get; set; }

    public VpnErrorCode VpnErrorCode { get; set; }

    public SiteState SiteState { get; }
}
