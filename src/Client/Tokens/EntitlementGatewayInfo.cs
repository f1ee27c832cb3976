namespace Shared.Client.Tokens;

/// <summary>
/// One gateway of a site; Host is "host:port".
/// </summary>
public class EntitlementGatewayInfo
{
    public string Name { get; init; }

    public string Host { get; init; }

    public VpnProtocol VpnProtocol { get; init; }

    public int Weight { get; init; }
}
