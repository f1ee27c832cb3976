using System;
using System.Text.Json;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// An OIDC refresh token as kept in secure storage: JSON {"username": ..., "refreshToken": ...}.
/// </summary>
public class OidcRefreshToken
{
    public string Username { get; init; }

    public string RefreshToken { get; init; }

    /// <summary>
    /// Null or empty input gives null; malformed JSON throws FormatException.
    /// </summary>
    public static OidcRefreshToken CreateFromJson(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            return Serializer.ToObject<OidcRefreshToken>(json);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    public string ToJson() => Serializer.ToJson(this);
}
