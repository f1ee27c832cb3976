namespace Shared.Vpn;

public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode { get; }

    public string ToLogString() => throw new NotImplementedException();
}
