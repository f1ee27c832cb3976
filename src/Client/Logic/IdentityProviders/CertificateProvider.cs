using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

public class CertificateProvider : IdentityProvider
{
    public SecureCertificate SecureCertificate { get; }
}
