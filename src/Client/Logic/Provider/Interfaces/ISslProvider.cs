/*
 * Creates RSA key pairs and joins a signed certificate with its private key.
 */
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
