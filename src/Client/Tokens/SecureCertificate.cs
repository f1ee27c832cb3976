using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// A client certificate of the user in a PKCS#12 file: the certificate is readable without a PIN, the private key
/// opens with the PIN (the file's password), as on a smart card. Id is the SHA-1 thumbprint (upper-case hex). With
/// PIN caching an entered PIN is kept in memory for the certificate (for every object of the same Id, for the life of
/// the process) until RemoveCertificatePin.
/// </summary>
public class SecureCertificate
{
    private static readonly Pkcs12LoaderLimits PublicPartOnly = new() { IgnorePrivateKeys = true, IgnoreEncryptedAuthSafes = true };

    private static readonly Dictionary<string, SecureBytes> CachedPins = new();

    private SecureCertificate(string path, X509Certificate2 certificate)
    {
        Path = path;
        Id = certificate.Thumbprint;
        Subject = certificate.Subject;
        Issuer = certificate.Issuer;
        NotAfter = certificate.NotAfter.ToUniversalTime();
    }

    public string Id { get; }

    public string Subject { get; }

    public string Issuer { get; }

    public DateTime NotAfter { get; }

    [JsonIgnore]
    public string Path { get; }

    public bool PinCached
    {
        get
        {
            lock (CachedPins)
            {
                return CachedPins.ContainsKey(Id);
            }
        }
    }

    /// <summary>
    /// Reads the certificate of a PKCS#12 file (its first certificate that is not a CA) without the PIN.
    /// </summary>
    /// <exception cref="CryptographicException">The file is no PKCS#12 or keeps its certificates encrypted.</exception>
    public static SecureCertificate Read(string path)
    {
        X509Certificate2Collection certificates = X509CertificateLoader.LoadPkcs12Collection(File.ReadAllBytes(path), null,
            X509KeyStorageFlags.EphemeralKeySet, PublicPartOnly);
        X509Certificate2 certificate = certificates.FirstOrDefault(c => c.Extensions.OfType<X509BasicConstraintsExtension>().All(b => !b.CertificateAuthority))
            ?? throw new CryptographicException("The file holds no readable client certificate.");
        return new SecureCertificate(path, certificate);
    }

    /// <summary>
    /// A copy of the cached PIN, or null.
    /// </summary>
    public SecureBytes GetCachedPin()
    {
        lock (CachedPins)
        {
            return CachedPins.GetValueOrDefault(Id)?.Clone();
        }
    }

    public void CachePin(SecureBytes pin)
    {
        lock (CachedPins)
        {
            RemoveCertificatePin();
            if (pin != null)
            {
                CachedPins[Id] = pin.Clone();
            }
        }
    }

    public void RemoveCertificatePin()
    {
        lock (CachedPins)
        {
            if (CachedPins.Remove(Id, out SecureBytes pin))
            {
                pin.Dispose();
            }
        }
    }

    /// <summary>
    /// Signs data (UTF-8) with the certificate's key, opened with the PIN.
    /// </summary>
    /// <exception cref="CryptographicException">Wrong PIN, or the file no longer holds this certificate with an RSA key.</exception>
    public SignedData Sign(string data, SecureBytes pin)
    {
        using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(Path), pin?.ToUnsecureString(),
            X509KeyStorageFlags.EphemeralKeySet);
        if (certificate.Thumbprint != Id)
        {
            throw new CryptographicException("The certificate file has changed.");
        }

        using RSA key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
        byte[] signature = key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SignedData
        {
            Certificate = Convert.ToBase64String(certificate.RawData),
            Data = data,
            Signature = Convert.ToBase64String(signature)
        };
    }

    public override string ToString() => $"{Subject} ({Id})";
}
