using System;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the controller reports it (GET /identity-providers/{name} or /by-id/{id}).
/// </summary>
public class ProviderNameObject
{
    public const string TypeCredentials = "Credentials";
    public const string TypeCertificate = "Certificate";
    public const string TypeSaml = "Saml";
    public const string TypeOidc = "Oidc";

    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Credentials (also Local, Ldap, Radius), Certificate, Saml or Oidc.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Where a SAML/OIDC sign-in starts.
    /// </summary>
    public string RedirectUrl { get; set; }

    /// <summary>
    /// OIDC: the token endpoint (authorization code and refresh token grants).
    /// </summary>
    public string TokenUrl { get; set; }

    /// <summary>
    /// OIDC: the client id the client signs in as.
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Certificate: a fresh challenge to sign for the next POST /authentication/.
    /// </summary>
    public string Challenge { get; set; }
}
