using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables (message of the day, password warning, MFA and token renewal, gateway
/// remedies) into user actions of the session's action center and completes them when the UI
/// answers. The consumables are part 5's; this part removes requests on logout. Without an action
/// center (a controller logic outside a session) it keeps its own.
/// </summary>
public class UserActionLifeCycleLogic(ActionCenter actionCenter = null)
{
    public ActionCenter ActionCenter { get; } = actionCenter ?? new ActionCenter();

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) => throw new NotImplementedException();

    public void TokenRenewalResult(ErrorMessage errorMessage) => throw new NotImplementedException();

    public Task ConsumeAsync(IConsumable consumable) => throw new NotImplementedException();

    public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration) => throw new NotImplementedException();

    /// <summary>
    /// Removes every pending action of the type (or a subtype).
    /// </summary>
    public void RemoveRequests(Type userActionType)
    {
        ActionCenter.RemoveRequests(userActionType);
    }
}
