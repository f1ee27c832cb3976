// Stand-in controller: one identity provider it reports (type Credentials, Certificate, Saml or Oidc).
namespace Servers.Settings;

public class IdentityProviderSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; }

    public string Type { get; set; } = "Credentials";

    /// <summary>
    /// The profile name in this provider's profile URL; default: the controller's profile name.
    /// </summary>
    public string ProfileName { get; set; }

    /// <summary>
    /// SAML/OIDC: the user the sign-in page signs in when the request names none.
    /// </summary>
    public string SignInUser { get; set; }

    /// <summary>
    /// OIDC: the client id of the client.
    /// </summary>
    public string ClientId { get; set; } = "zt-client";
}
