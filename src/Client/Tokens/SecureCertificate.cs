namespace Shared.Client.Tokens;

public class SecureCertificate
{
    public string Id { get; }

    public void RemoveCertificatePin() => throw new NotImplementedException();
}
