// Stand-in controller: issues a user's client certificate (for certificate sign-in) from its CA into a folder, as a
// PKCS#12 file whose certificate is readable without the PIN and whose key is encrypted with it (no MAC), as a smart
// card keeps them. Same layout as `openssl pkcs12 -export -certpbe NONE -nomac`.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Servers.Settings;

namespace Servers;

public static class ClientCertificateIssuer
{
    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string CertBagOid = "1.2.840.113549.1.12.10.1.3";
    private const string ShroudedKeyBagOid = "1.2.840.113549.1.12.10.1.2";
    private const string X509CertificateOid = "1.2.840.113549.1.9.22.1";
    private const string LocalKeyIdOid = "1.2.840.113549.1.9.21";

    /// <summary>
    /// Writes &lt;folder&gt;/&lt;username&gt;.p12 and returns its path and the certificate's SHA-1 thumbprint.
    /// </summary>
    public static (string path, string thumbprint) Issue(CertificateAuthority ca, UserSettings user, string pin, string folder, int lifetimeDays = 365)
    {
        using RSA key = RSA.Create(2048);
        string pem = ca.SignClientCertificate(key.ExportSubjectPublicKeyInfoPem(), user.DistinguishedName ?? $"CN={user.Username}", lifetimeDays);
        using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem);
        byte[] encryptedKey = key.ExportEncryptedPkcs8PrivateKey(pin, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
        byte[] keyId = certificate.GetCertHash();
        byte[] certificateBag = Bag(CertBagOid, keyId, writer =>
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(X509CertificateOid);
                using (writer.PushSequence(Explicit0))
                {
                    writer.WriteOctetString(certificate.RawData);
                }
            }
        });
        byte[] keyBag = Bag(ShroudedKeyBagOid, keyId, writer => writer.WriteEncodedValue(encryptedKey));

        var authenticatedSafe = new AsnWriter(AsnEncodingRules.DER);
        using (authenticatedSafe.PushSequence())
        {
            authenticatedSafe.WriteEncodedValue(DataContent(Sequence(certificateBag)));
            authenticatedSafe.WriteEncodedValue(DataContent(Sequence(keyBag)));
        }

        var pfx = new AsnWriter(AsnEncodingRules.DER);
        using (pfx.PushSequence())
        {
            pfx.WriteInteger(3);
            pfx.WriteEncodedValue(DataContent(authenticatedSafe.Encode()));
        }

        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"{user.Username}.p12");
        File.WriteAllBytes(path, pfx.Encode());
        return (path, certificate.Thumbprint);
    }

    private static Asn1Tag Explicit0 => new(TagClass.ContextSpecific, 0, true);

    private static byte[] Bag(string type, byte[] keyId, Action<AsnWriter> writeValue)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(type);
            using (writer.PushSequence(Explicit0))
            {
                writeValue(writer);
            }

            using (writer.PushSetOf())
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(LocalKeyIdOid);
                using (writer.PushSetOf())
                {
                    writer.WriteOctetString(keyId);
                }
            }
        }

        return writer.Encode();
    }

    private static byte[] Sequence(byte[] element)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(element);
        }

        return writer.Encode();
    }

    /// <summary>
    /// A PKCS#7 ContentInfo of type data (unencrypted) around the content.
    /// </summary>
    private static byte[] DataContent(byte[] content)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(DataOid);
            using (writer.PushSequence(Explicit0))
            {
                writer.WriteOctetString(content);
            }
        }

        return writer.Encode();
    }
}
