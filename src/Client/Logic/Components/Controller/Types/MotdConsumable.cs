using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A message of the day from the controller, to be shown to the user.
/// </summary>
public class MotdConsumable : IConsumable
{
    public MotdConsumable(string collective, string messageOfTheDay, bool fullScreen)
    {
        Collective = collective;
        MessageOfTheDay = messageOfTheDay;
        FullScreen = fullScreen;
    }

    /// <summary>
    /// The controller host the message came from.
    /// </summary>
    public string Collective { get; }

    public string MessageOfTheDay { get; }

    public bool FullScreen { get; }

    public static MotdConsumable GetFullScreen(string collective, string messageOfTheDay) => new(collective, messageOfTheDay, true);
}
