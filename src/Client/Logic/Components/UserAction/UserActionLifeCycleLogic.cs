using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.UserAction;

public class UserActionLifeCycleLogic
{
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => throw new NotImplementedException();

    public void TokenRenewalResult(ErrorMessage errorMessage) => throw new NotImplementedException();

    public Task ConsumeAsync(IConsumable consumable) => throw new NotImplementedException();

    public void RemoveRequests(System.Type userActionType) => throw new NotImplementedException();
}
