namespace Shared.Client.Tokens;

public class EntitlementGatewayInfo
{
    public string Name { get; }

    public string Host { get; }

    public VpnProtocol VpnProtocol { get; }

    public int Weight { get; }
}
