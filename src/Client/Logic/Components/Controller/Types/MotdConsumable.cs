using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class MotdConsumable : IConsumable
{
    public static MotdConsumable GetFullScreen(string collective, string messageOfTheDay) => throw new NotImplementedException();
}
