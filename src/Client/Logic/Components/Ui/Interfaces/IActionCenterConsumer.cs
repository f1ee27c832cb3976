using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// What reads the pending actions of the current session (the UI side).
/// </summary>
public interface IActionCenterConsumer
{
    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);
}
