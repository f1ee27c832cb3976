using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateStringExtensions
{
    /// <summary>
    /// The SHA-256 fingerprint (lower-case hex) of a certificate given as PEM or as base64 DER.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        using var x509 = certificate.Contains("-----BEGIN")
            ? X509Certificate2.CreateFromPem(certificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
        return x509.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
    }
}
