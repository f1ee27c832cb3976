using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of POST /authentication/ (and the on-boarding OTP calls). Each identity provider fills its own fields.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// SAML: the response of the sign-in page, as the controller handed it back.
    /// </summary>
    public string SamlResponse { get; set; }

    /// <summary>
    /// OIDC: the ID token of the identity provider.
    /// </summary>
    public string IdToken { get; set; }

    /// <summary>
    /// Certificate: the controller's challenge signed with the client certificate.
    /// </summary>
    public SignedData SignedData { get; set; }

    public DeviceInfo Device { get; set; }

    public string OnBoardingCookie { get; set; }

    public OnBoardingOtp Otp { get; set; }
}
