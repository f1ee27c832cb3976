// Stand-in controller: issues and checks its RS256 JWTs (claims and entitlement tokens). The signing key is kept in
// the data folder, so tokens stay valid across a restart; the gateway stand-in checks tokens with the same issuer.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

public class JwtIssuer
{
    private const string KeyFile = "jwt-key.pem";
    private static readonly string Header = Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT"}"""u8);

    private readonly RSA _key;

    public JwtIssuer(string folder)
    {
        string path = Path.Combine(folder, KeyFile);
        if (File.Exists(path))
        {
            _key = RSA.Create();
            _key.ImportFromPem(File.ReadAllText(path));
        }
        else
        {
            _key = RSA.Create(2048);
            File.WriteAllText(path, _key.ExportPkcs8PrivateKeyPem());
        }

        PublicKeyPem = _key.ExportSubjectPublicKeyInfoPem();
    }

    public string PublicKeyPem { get; }

    public string Sign(JsonObject payload)
    {
        string body = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        byte[] signature = _key.SignData(Encoding.ASCII.GetBytes($"{Header}.{body}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return $"{Header}.{body}.{Base64Url.EncodeToString(signature)}";
    }

    /// <summary>
    /// The payload of a token this issuer signed that has not expired; null otherwise.
    /// </summary>
    public JsonElement? Verify(string token)
    {
        string[] parts = token?.Split('.') ?? [];
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            byte[] signature = Base64Url.DecodeFromChars(parts[2]);
            if (!_key.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return null;
            }

            JsonElement payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement;
            long expires = payload.GetProperty("exp").GetInt64();
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expires ? payload : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
