namespace Shared.Client.Logic.IdentityProviders.Handler;

public abstract class ProviderHandler
{
    public void CleanUp() => throw new NotImplementedException();

    public bool RenewToken(Action onHandlerInput, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing) => throw new NotImplementedException();
}
