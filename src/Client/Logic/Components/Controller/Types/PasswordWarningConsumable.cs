using System;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The controller's warning that the user's password expires soon.
/// </summary>
public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, DateTime? expires)
    {
        Message = message;
        Expires = expires;
    }

    public string Message { get; }

    public DateTime? Expires { get; }
}
