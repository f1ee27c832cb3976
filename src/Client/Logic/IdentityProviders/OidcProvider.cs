using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// OIDC sign-in (authorization code with PKCE and a loopback redirect): the client holds the ID token it signs in with
/// and a refresh token that gets a new ID token without the browser.
/// </summary>
public class OidcProvider : IdentityProvider
{
    public string IdToken { get; private set; }

    public string RefreshToken { get; set; }

    public string Username { get; set; }

    /// <summary>
    /// True while an ID token to sign in with is held.
    /// </summary>
    public bool HasTokens => !string.IsNullOrEmpty(IdToken);

    public string AuthorizationUrl => Details.RedirectUrl;

    public string TokenUrl => Details.TokenUrl;

    public string ClientId => Details.ClientId;

    /// <summary>
    /// Takes the endpoints and client id of the provider as the controller reports them.
    /// </summary>
    public void UpdateDetails(ProviderNameObject providerNameObject)
    {
        if (providerNameObject != null)
        {
            Details = providerNameObject;
        }
    }

    /// <summary>
    /// Keeps the tokens of a token endpoint answer; a missing refresh token keeps the one held.
    /// </summary>
    public void SetTokens(string idToken, string refreshToken, string username)
    {
        IdToken = idToken;
        RefreshToken = string.IsNullOrEmpty(refreshToken) ? RefreshToken : refreshToken;
        Username = username ?? Username;
    }

    /// <summary>
    /// Drops the ID token (it is spent); includeRefreshToken: also the refresh token held in memory.
    /// </summary>
    public override void DiscardToken(bool includeRefreshToken)
    {
        IdToken = null;
        if (includeRefreshToken)
        {
            RefreshToken = null;
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        LoginContract contract = base.CreateAuthenticationContract(deviceInfo);
        contract.IdToken = IdToken;
        contract.Username = Username;
        return contract;
    }
}
