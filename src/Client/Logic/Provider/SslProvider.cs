using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Key pairs for the VPN certificate, and the PKCS#12 that joins the signed certificate with its key.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;

    public RsaKeyPair GenerateKeyPair()
    {
        using RSA rsa = RSA.Create(KeySize);
        return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The base64 PKCS#12 (no password) of the PEM certificate with the key pair's private key.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(keyPair.PrivateKey);
        using X509Certificate2 certificate = X509Certificate2.CreateFromPem(signedCertificate);
        using X509Certificate2 withKey = certificate.CopyWithPrivateKey(rsa);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
