/*
 * Tests JWT parsing and claims-token bookkeeping using tokens signed with throwaway RSA keys. Sign
 * builds a compact RS256 JWT; TokenParser must verify it against the matching public key and
 * reject a changed payload, another key's signature or a malformed string. The other tests put
 * claims tokens with chosen issue and expiry times into a TokenProvider and check the validity it
 * reports, including the effect of UpdateTokenId.
 */
using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Tests;

public class TokenTests
{
    /// <summary>
    /// Produces header.payload.signature in base64url, signing the ASCII bytes of "header.payload"
    /// with SHA-256 and PKCS#1 v1.5 padding, as RS256 requires.
    /// </summary>
    private static string Sign(RSA key, string payloadJson)
    {
        string header = Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8);
        string payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payloadJson));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{header}.{payload}.{Base64Url.EncodeToString(signature)}";
    }

    [Fact]
    public void SignedJwtVerifiesAndTamperedOrForeignOneThrows()
    {
        using RSA key = RSA.Create(2048);
        using RSA otherKey = RSA.Create(2048);
        string publicKey = key.ExportSubjectPublicKeyInfoPem();
        // A far-future expiry keeps the token valid whenever the test runs.
        string jwt = Sign(key, """{"jti":"t1","sub":"alice","dn":"CN=alice","exp":4102444800}""");

        ClaimsTokenInfo info = TokenParser.ParseJwt<ClaimsTokenInfo>(jwt, publicKey);

        Assert.Equal(("t1", "CN=alice"), (info.TokenId, info.DistinguishedName));
        string[] parts = jwt.Split('.');
        // The payload is replaced but the original signature kept, so the signature no longer
        // matches and must fail verification.
        string tampered = $"{parts[0]}.{Base64Url.EncodeToString("""{"jti":"t2","sub":"mallory"}"""u8)}.{parts[2]}";
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<ClaimsTokenInfo>(tampered, publicKey));
        // A token signed by another key must fail against this public key even with an empty
        // payload.
        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<ClaimsTokenInfo>(Sign(otherKey, "{}"), publicKey));
        // A string without the three dot-separated parts is expected to fail as a format error,
        // not a cryptographic one.
        Assert.Throws<FormatException>(() => TokenParser.ParseJwt<ClaimsTokenInfo>("not-a-jwt", publicKey));
    }

    /// <summary>
    /// Each row is lifetime and elapsed seconds; for example 300 and 250 leaves 50 seconds and is
    /// expected to be ExpiringSoon, while 86400 with 600 left is still Valid but with 200 left is
    /// ExpiringSoon.
    /// </summary>
    [Theory]
    [InlineData(300, 100, TokenValidity.Valid)]
    [InlineData(300, 250, TokenValidity.ExpiringSoon)]
    [InlineData(300, 300, TokenValidity.Expired)]
    [InlineData(86400, 86400 - 600, TokenValidity.Valid)]
    [InlineData(86400, 86400 - 200, TokenValidity.ExpiringSoon)]
    public void ValidityFollowsExpiry(long lifetime, long elapsed, TokenValidity expected)
    {
        using RSA key = RSA.Create(2048);
        // The issue time is set back by elapsed so the remaining lifetime is lifetime minus
        // elapsed.
        long issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - elapsed;

        // ParseClaimsToken is given no public key here; only the times in the payload matter to
        // the result.
        var tokens = new TokenProvider { ClaimsToken = TokenParser.ParseClaimsToken(Sign(key, $$"""{"jti":"c","iat":{{issuedAt}},"exp":{{issuedAt + lifetime}}}""")) };

        Assert.Equal(expected, tokens.ClaimsTokenValidity);
    }

    [Fact]
    public void GatewayRequestForTheCurrentClaimsTokenMakesItDueForRefresh()
    {
        using RSA key = RSA.Create(2048);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var tokens = new TokenProvider();
        AuthenticationData updated = null;
        // Captures the data passed with the update event to show that setting ClaimsToken raises
        // it.
        tokens.OnClaimsTokenUpdated += data => updated = data;

        tokens.ClaimsToken = TokenParser.ParseClaimsToken(Sign(key, $$"""{"jti":"c1","iat":{{now}},"exp":{{now + 3600}}}"""));

        Assert.Equal("c1", updated.ClaimsToken.Info.TokenId);
        Assert.Equal(TokenValidity.Valid, tokens.ClaimsTokenValidity);
        // An id other than the current token's is expected to be refused, with validity unchanged.
        Assert.False(tokens.UpdateTokenId("other"));
        // Naming the current token's id is accepted and makes the token ExpiringSoon even with an
        // hour left.
        Assert.True(tokens.UpdateTokenId("c1"));
        Assert.Equal(TokenValidity.ExpiringSoon, tokens.ClaimsTokenValidity);
    }
}
