using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// The user's client certificates: the PKCS#12 files (*.p12, *.pfx) of one folder in the data folder. A file whose
/// certificate cannot be read without its password (encrypted certificate bags) is skipped.
/// </summary>
public class ClientCertificateStore(string folder)
{
    /// <summary>
    /// &lt;data folder&gt;/certificates; null: no certificates.
    /// </summary>
    public string Folder { get; } = folder;

    public List<SecureCertificate> Load()
    {
        var certificates = new List<SecureCertificate>();
        if (Folder == null || !Directory.Exists(Folder))
        {
            Log.Info($"No client certificate folder '{Folder}'.");
            return certificates;
        }

        foreach (string path in Directory.EnumerateFiles(Folder).Where(IsPkcs12).Order())
        {
            try
            {
                SecureCertificate certificate = SecureCertificate.Read(path);
                if (certificates.All(c => c.Id != certificate.Id))
                {
                    certificates.Add(certificate);
                }
            }
            catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
            {
                Log.Warn($"Client certificate file '{path}' skipped: {e.Message}");
            }
        }

        Log.Debug($"{certificates.Count} client certificate(s) in '{Folder}'.");
        return certificates;
    }

    private static bool IsPkcs12(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".p12" or ".pfx";
}
