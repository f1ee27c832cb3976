namespace Shared.Client.Logic.IdentityProviders.Handler;

public class OidcHandler : ProviderHandler
{
    public void Retry(bool switchUser, Guid? liveAppInstance) => throw new NotImplementedException();
}
