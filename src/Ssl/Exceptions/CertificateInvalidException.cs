namespace Shared.Ssl.Exceptions;

/// <summary>
/// A server certificate that did not pass validation; InvalidCa when it does not chain to the pinned CA.
/// </summary>
public class CertificateInvalidException(bool invalidCa)
    : Exception(invalidCa ? "The server certificate is not issued by the pinned CA." : "The server certificate is invalid.")
{
    public bool InvalidCa { get; } = invalidCa;
}
