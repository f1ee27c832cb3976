using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// SAML sign-in: the browser signs in at the sign-in page (RedirectUrl), and the controller hands the SAML response
/// back to the client as an evsatix:// URL. Without a response the controller answers See Other (go to the page).
/// </summary>
public class SamlProvider : IdentityProvider
{
    /// <summary>
    /// The SAML response of the last sign-in, or null.
    /// </summary>
    public string Token { get; private set; }

    public string RedirectUrl { get; set; }

    /// <summary>
    /// The username the controller reported for on-boarding, when the response lacked one.
    /// </summary>
    public string Username { get; set; }

    public void SetToken(string samlResponse)
    {
        Token = string.IsNullOrEmpty(samlResponse) ? null : samlResponse;
    }

    public override void DiscardToken(bool includeRefreshToken)
    {
        Token = null;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        LoginContract contract = base.CreateAuthenticationContract(deviceInfo);
        contract.SamlResponse = Token;
        contract.Username = Username;
        return contract;
    }
}
