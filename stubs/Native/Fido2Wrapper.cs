// Stand-in for the native FIDO2 authenticator shim (the fido2 library the client P/Invokes): one security key with an
// ECDSA P-256 key kept in a PEM file (env FIDO2_STANDIN_KEY, default in the temp folder) and an optional PIN (env
// FIDO2_STANDIN_PIN). It signs a challenge and answers base64 of {"publicKey","signature"} (SPKI and signature base64).
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    private static readonly object Lock = new();
    private static LogCallback _logCallback;

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _logCallback = callback;
        _logCallback?.Invoke($"FIDO2 stand-in logging enabled at {level}.");
    }

    public static bool shim_fido2_pin_required() => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FIDO2_STANDIN_PIN"));

    /// <summary>
    /// Signs the challenge (UTF-8, SHA-256); null when a PIN is set and pin does not match. register only changes the
    /// log line: the key is made on first use and kept.
    /// </summary>
    public static string shim_fido2_sign(string challenge, string pin, bool register)
    {
        string expectedPin = Environment.GetEnvironmentVariable("FIDO2_STANDIN_PIN");
        if (!string.IsNullOrEmpty(expectedPin) && pin != expectedPin)
        {
            _logCallback?.Invoke("FIDO2 stand-in: wrong or missing PIN.");
            return null;
        }

        string path = Environment.GetEnvironmentVariable("FIDO2_STANDIN_KEY") ?? Path.Combine(Path.GetTempPath(), "fido2-standin-key.pem");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        lock (Lock)
        {
            if (File.Exists(path))
            {
                key.ImportFromPem(File.ReadAllText(path));
            }
            else
            {
                File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
            }
        }

        _logCallback?.Invoke($"FIDO2 stand-in: {(register ? "registration" : "assertion")} signed.");
        var answer = new JsonObject
        {
            ["publicKey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            ["signature"] = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge ?? ""), HashAlgorithmName.SHA256))
        };
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(answer.ToJsonString()));
    }
}
