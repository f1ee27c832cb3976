using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

public class OidcProvider : IdentityProvider
{
    public string RefreshToken { get; set; }

    public string Username { get; set; }

    public bool HasTokens { get; }

    public void UpdateDetails(ProviderNameObject providerNameObject) => throw new NotImplementedException();
}
