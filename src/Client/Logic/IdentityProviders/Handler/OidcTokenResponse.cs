using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// The answer of an OIDC token endpoint (RFC 6749 section 5).
/// </summary>
public class OidcTokenResponse
{
    [JsonPropertyName("id_token")]
    public string IdToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonPropertyName("error")]
    public string Error { get; set; }

    [JsonPropertyName("error_description")]
    public string ErrorDescription { get; set; }
}
