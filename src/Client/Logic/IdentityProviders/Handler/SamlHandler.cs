namespace Shared.Client.Logic.IdentityProviders.Handler;

public class SamlHandler : ProviderHandler
{
    public void Retry(SamlProvider provider, Guid? liveAppInstance) => throw new NotImplementedException();
}
