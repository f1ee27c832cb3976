namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool flag) => throw new NotImplementedException();
}
