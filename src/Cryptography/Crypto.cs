using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    /// <summary>
    /// The SHA-256 hash of the UTF-8 bytes of the value, as lower-case hex.
    /// </summary>
    public static string ComputeSha256Hash(string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
