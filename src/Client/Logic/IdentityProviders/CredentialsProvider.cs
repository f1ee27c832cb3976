using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Cryptography;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Username and password (local, LDAP or RADIUS users of the controller). While the password is kept, a new claims
/// token can be fetched without the user.
/// </summary>
public class CredentialsProvider : IdentityProvider
{
    public string Username { get; private set; }

    public SecureBytes Password { get; private set; }

    public override bool RequireUiAction => Username == null || Password == null;

    /// <summary>
    /// Keeps a copy of the password.
    /// </summary>
    public void SetCredentials(string username, SecureBytes password)
    {
        Password?.Dispose();
        Username = username;
        Password = password?.Clone();
    }

    public override void DiscardToken(bool includeRefreshToken)
    {
        Password?.Dispose();
        Password = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        LoginContract contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Username;
        contract.Password = Password?.ToUnsecureString();
        return contract;
    }
}
