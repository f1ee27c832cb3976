using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The tunnel status of one site as the driver reports it. Status is the driver's word ("disconnected", "connected",
/// "up"); SiteState is read from it.
/// </summary>
public class SiteStatus
{
    public const string Disconnected = "disconnected";
    public const string Connected = "connected";
    public const string Up = "up";

    public string GatewayId { get; set; }

    public string Host { get; set; }

    public string Ip { get; set; }

    public string Status { get; set; } = Disconnected;

    public VpnErrorCode VpnErrorCode { get; set; }

    public SiteState SiteState => Status switch
    {
        Up => SiteState.Connected,
        Connected => SiteState.Connecting,
        _ => SiteState.Disconnected
    };

    public SiteStatus Copy() => (SiteStatus)MemberwiseClone();

    public override string ToString() => $"{Status} via {GatewayId} {Host} ({Ip}){(VpnErrorCode != VpnErrorCode.None ? $" error {VpnErrorCode}" : "")}";
}
