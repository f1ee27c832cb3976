using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The claims token payload fields the client uses (JWT names: jti, sub, dn, iat, exp).
/// </summary>
public class ClaimsTokenInfo
{
    [JsonPropertyName("jti")]
    public string TokenId { get; init; }

    [JsonPropertyName("sub")]
    public string Username { get; init; }

    [JsonPropertyName("dn")]
    public string DistinguishedName { get; init; }

    [JsonPropertyName("iat")]
    public long IssuedAt { get; init; }

    [JsonPropertyName("exp")]
    public long Expires { get; init; }

    [JsonIgnore]
    public DateTime IssuedTime => DateTimeOffset.FromUnixTimeSeconds(IssuedAt).LocalDateTime;

    [JsonIgnore]
    public DateTime ExpirationTime => DateTimeOffset.FromUnixTimeSeconds(Expires).LocalDateTime;
}
