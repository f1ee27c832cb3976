using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class PasswordWarningConsumable : IConsumable
{
    public PasswordWarningConsumable(string message, System.DateTime? expires) { }
}
