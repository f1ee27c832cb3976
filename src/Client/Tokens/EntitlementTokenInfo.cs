using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The entitlement token payload fields about the token itself (JWT names: jti, iat, exp, allocatedIpv4/6).
/// </summary>
public struct EntitlementTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; init; }

    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    [JsonPropertyName("exp")]
    public long Expires { get; init; }

    [JsonPropertyName("allocatedIpv4")]
    public string AllocatedIpv4 { get; init; }

    [JsonPropertyName("allocatedIpv6")]
    public string AllocatedIpv6 { get; init; }

    [JsonIgnore]
    public DateTime ExpirationTime => DateTimeOffset.FromUnixTimeSeconds(Expires).LocalDateTime;
}
