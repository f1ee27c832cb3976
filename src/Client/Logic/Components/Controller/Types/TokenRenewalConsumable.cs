using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The user has to sign in again to renew the tokens; OnTokenRenewed is called once that happened.
/// </summary>
public class TokenRenewalConsumable : IConsumable
{
    public TokenRenewalConsumable(Action onTokenRenewed)
    {
        OnTokenRenewed = onTokenRenewed;
    }

    public Action OnTokenRenewed { get; }
}
