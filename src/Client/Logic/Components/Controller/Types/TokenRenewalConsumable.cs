using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action onTokenRenewed) { }
}
