namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : System.Exception
{
    public CertificateInvalidException(bool invalidCa) { }

    public bool InvalidCa { get; }
}
