namespace Shared.Cryptography;

public static class CertificateStringExtensions
{
    public static string GetSha256ThumbprintLower(this string certificate) => throw new NotImplementedException();
}
