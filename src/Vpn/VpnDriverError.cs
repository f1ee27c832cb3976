namespace Shared.Vpn;

/// <summary>
/// The error the TLS shim reports when opening a tunnel.
/// </summary>
public readonly struct VpnDriverError(VpnErrorCode vpnErrorCode, string message)
{
    public VpnErrorCode VpnErrorCode { get; } = vpnErrorCode;

    public string Message { get; } = message;

    public string ToLogString() => string.IsNullOrEmpty(Message) ? VpnErrorCode.ToString() : $"{VpnErrorCode}: {Message}";
}
