namespace Shared.Client.Tokens;

public struct EntitlementTokenInfo
{
    public string TokenId { get; }

    public System.DateTime ExpirationTime { get; }

    public string AllocatedIpv4 { get; }

    public string AllocatedIpv6 { get; }
}
