using System;
using System.Buffers.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads JWTs. Payloads of the controller's own tokens are read without a key (the TLS channel to the pinned
/// controller vouches for them); ParseJwt verifies an RS256 signature first.
/// </summary>
public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(string claimsToken)
    {
        ClaimsTokenInfo info = ReadPayload<ClaimsTokenInfo>(claimsToken);
        if (string.IsNullOrEmpty(info?.TokenId))
        {
            throw new FormatException("The claims token has no token id.");
        }

        return new ClaimsToken(claimsToken, info);
    }

    /// <summary>
    /// The device claims as an unsigned JWT (alg "none"), which is why the controller calls it untrusted.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        string header = Base64Url.EncodeToString("""{"alg":"none","typ":"JWT"}"""u8);
        string payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(deviceClaimsToken.Claims.ToJson()));
        return $"{header}.{payload}.";
    }

    /// <summary>
    /// Verifies the RS256 signature with the PEM public key, then reads the payload.
    /// A bad signature or another algorithm throws CryptographicException; a malformed token FormatException.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        string[] parts = Split(jwt);
        using JsonDocument header = ParseJson(Decode(parts[0]));
        string algorithm = header.RootElement.TryGetProperty("alg", out JsonElement alg) ? alg.GetString() : null;
        if (algorithm != "RS256")
        {
            throw new CryptographicException($"Unsupported JWT algorithm '{algorithm}'.");
        }

        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        byte[] signedData = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!rsa.VerifyData(signedData, Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The JWT signature is not valid.");
        }

        return Deserialize<T>(Decode(parts[1]));
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        var tokens = (response.EntitlementTokens ?? new()).Select(ParseEntitlementToken).ToList();
        return new AuthorizationData(tokens, response.MessageOfTheDay, response.ClientSettings, response.TrustedNetworkCheckDnsSuffix)
        {
            ProfileSettings = response.ProfileSettings
        };
    }

    /// <summary>
    /// The payload holds the token fields (jti, exp, allocatedIpv4/6) and the site under "site".
    /// </summary>
    public static EntitlementToken ParseEntitlementToken(string token)
    {
        byte[] payload = Decode(Split(token)[1]);
        EntitlementTokenInfo info = Deserialize<EntitlementTokenInfo>(payload);
        using JsonDocument document = ParseJson(payload);
        if (!document.RootElement.TryGetProperty("site", out JsonElement site))
        {
            throw new FormatException("The entitlement token has no site.");
        }

        return new EntitlementToken(token, info, Deserialize<EntitlementSiteInfo>(site.GetRawText()));
    }

    /// <summary>
    /// The payload of a JWT without checking its signature.
    /// </summary>
    public static T ReadPayload<T>(string jwt)
    {
        return Deserialize<T>(Decode(Split(jwt)[1]));
    }

    private static string[] Split(string jwt)
    {
        string[] parts = jwt?.Split('.');
        if (parts == null || parts.Length != 3)
        {
            throw new FormatException("A JWT has three parts separated by dots.");
        }

        return parts;
    }

    private static byte[] Decode(string part)
    {
        try
        {
            return Base64Url.DecodeFromChars(part);
        }
        catch (Exception e) when (e is not FormatException)
        {
            throw new FormatException(e.Message, e);
        }
    }

    private static JsonDocument ParseJson(byte[] json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    private static T Deserialize<T>(byte[] json) => Deserialize<T>(Encoding.UTF8.GetString(json));

    private static T Deserialize<T>(string json)
    {
        try
        {
            return Serializer.ToObject<T>(json);
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }
}
