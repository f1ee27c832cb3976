// Stand-in controller: RFC 6238 time-based one-time passwords (6 digits, 30 s, HMAC-SHA1) for its OTP checks.
using System.Security.Cryptography;

namespace Servers;

public static class Totp
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Compute(string base32Secret, DateTimeOffset time)
    {
        long counter = time.ToUnixTimeSeconds() / 30;
        byte[] message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(message);
        }

        byte[] hash = HMACSHA1.HashData(DecodeBase32(base32Secret), message);
        int offset = hash[^1] & 0x0f;
        int code = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (code % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// Accepts the code of the current 30 s step and of the steps next to it.
    /// </summary>
    public static bool Check(string base32Secret, string code)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return !string.IsNullOrEmpty(base32Secret) && !string.IsNullOrEmpty(code)
            && new[] { -30, 0, 30 }.Any(shift => Compute(base32Secret, now.AddSeconds(shift)) == code.Trim());
    }

    private static byte[] DecodeBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0;
        int bits = 0;
        foreach (char c in text.TrimEnd('=').ToUpperInvariant().Where(c => c != ' '))
        {
            buffer = (buffer << 5) | Base32Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
            }
        }

        return bytes.ToArray();
    }
}
