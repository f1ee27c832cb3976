// Stand-in controller: its certificate authority. The CA is created on the first start and kept in the data folder,
// so a restart keeps the same CA (and the same fingerprint in the profile URLs).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Servers;

public class CertificateAuthority
{
    private const string CertificateFile = "ca.pem";
    private const string KeyFile = "ca-key.pem";
    private const string NextCertificateFile = "next-ca.pem";

    private readonly X509Certificate2 _ca;
    private readonly string _folder;

    public CertificateAuthority(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        string certificatePath = Path.Combine(folder, CertificateFile);
        string keyPath = Path.Combine(folder, KeyFile);
        if (!File.Exists(certificatePath) || !File.Exists(keyPath))
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Stand-in Controller CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(certificatePath, created.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        }

        _ca = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
        CertificatePem = _ca.ExportCertificatePem();
    }

    public string CertificatePem { get; }

    /// <summary>
    /// SHA-256 of the CA certificate DER, lower-case hex (the profile URL's caFingerprint).
    /// </summary>
    public string Fingerprint => _ca.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();

    /// <summary>
    /// A next CA is served only when next-ca.pem is present in the data folder.
    /// </summary>
    public string NextCertificatePem
    {
        get
        {
            string path = Path.Combine(_folder, NextCertificateFile);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    /// <summary>
    /// A TLS server certificate (with key) for loopback names, issued by the CA.
    /// </summary>
    public X509Certificate2 IssueServerCertificate(string host)
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        if (IPAddress.TryParse(host, out IPAddress address))
        {
            if (!IPAddress.IsLoopback(address))
            {
                names.AddIpAddress(address);
            }
        }
        else if (host != "localhost")
        {
            names.AddDnsName(host);
        }

        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 issued = Issue(request, TimeSpan.FromDays(30));
        using X509Certificate2 withKey = issued.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// A client certificate (PEM) for a public key (PEM SubjectPublicKeyInfo) and a distinguished name.
    /// </summary>
    public string SignClientCertificate(string publicKeyPem, string distinguishedName, int lifetimeDays)
    {
        using RSA publicKey = RSA.Create();
        publicKey.ImportFromPem(publicKeyPem);
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using X509Certificate2 issued = Issue(request, TimeSpan.FromDays(lifetimeDays));
        return issued.ExportCertificatePem();
    }

    private X509Certificate2 Issue(CertificateRequest request, TimeSpan lifetime)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        DateTimeOffset notAfter = DateTimeOffset.UtcNow + lifetime;
        if (notAfter > _ca.NotAfter)
        {
            notAfter = _ca.NotAfter;
        }

        return request.Create(_ca, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, RandomNumberGenerator.GetBytes(16));
    }
}
