using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// An identity provider of the controller; each kind fills the LoginContract of POST /authentication/ its own way.
/// </summary>
public abstract class IdentityProvider
{
    /// <summary>
    /// The provider as the controller reported it.
    /// </summary>
    public ProviderNameObject Details { get; protected set; } = new();

    public string Name => Details.Name;

    public Guid Id => Details.Id;

    /// <summary>
    /// True when a new claims token needs the user (no silent re-authentication possible).
    /// </summary>
    public virtual bool RequireUiAction => true;

    /// <summary>
    /// Forgets the secret used to sign in (includeRefreshToken: also a refresh token kept for later sign-ins).
    /// </summary>
    public virtual void DiscardToken(bool includeRefreshToken)
    {
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract
        {
            ProviderName = Name,
            Device = deviceInfo
        };
    }

    /// <summary>
    /// The provider kind for the type the controller reports.
    /// </summary>
    /// <exception cref="ErrorMessageException">For a type the client does not know.</exception>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject)
    {
        IdentityProvider provider = (providerNameObject.Type ?? ProviderNameObject.TypeCredentials).ToLowerInvariant() switch
        {
            "credentials" or "local" or "ldap" or "radius" => new CredentialsProvider(),
            "certificate" => new CertificateProvider(),
            "saml" => new SamlProvider(),
            "oidc" => new OidcProvider(),
            _ => throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider)
        };
        provider.Details = providerNameObject;
        return provider;
    }

    public override string ToString() => $"{Details.Type} '{Name}'";
}
