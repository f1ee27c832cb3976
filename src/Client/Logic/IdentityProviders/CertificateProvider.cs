using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a client certificate: the controller's challenge is signed with the certificate's key. A signature
/// is good for one sign-in, so a new claims token needs the user (or a cached PIN) again.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    /// <summary>
    /// The certificate chosen last; its cached PIN (PIN caching) lives here.
    /// </summary>
    public SecureCertificate SecureCertificate { get; private set; }

    public SignedData SignedData { get; private set; }

    /// <summary>
    /// Signs the challenge with the certificate opened with the PIN and keeps the result for the next
    /// POST /authentication/. Choosing another certificate forgets the PIN cached for the previous one.
    /// </summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">Wrong PIN or unusable key.</exception>
    public void SignChallenge(SecureCertificate certificate, string challenge, SecureBytes pin)
    {
        SignedData signedData = certificate.Sign(challenge, pin);
        if (SecureCertificate != null && SecureCertificate.Id != certificate.Id)
        {
            SecureCertificate.RemoveCertificatePin();
        }

        SecureCertificate = certificate;
        SignedData = signedData;
    }

    public override void DiscardToken(bool includeRefreshToken)
    {
        SignedData = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        LoginContract contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SignedData = SignedData;
        return contract;
    }
}
