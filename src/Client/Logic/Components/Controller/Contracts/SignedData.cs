namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A challenge of the controller signed with the key of a client certificate (certificate sign-in and
/// enter-password remedies). The controller checks the certificate against its CA and the signature over Data.
/// </summary>
public class SignedData
{
    /// <summary>
    /// The client certificate, base64 of its DER encoding.
    /// </summary>
    public string Certificate { get; set; }

    /// <summary>
    /// The challenge that was signed (UTF-8).
    /// </summary>
    public string Data { get; set; }

    /// <summary>
    /// Base64 of the RSA PKCS#1 v1.5 SHA-256 signature over Data.
    /// </summary>
    public string Signature { get; set; }
}
