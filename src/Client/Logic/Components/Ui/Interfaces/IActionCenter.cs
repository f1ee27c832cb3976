using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IActionCenter
{
    AppShortcutStore AppShortcutStore { get; }

    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;

    event WeblinkActivatedDelegate OnSendWeblink;

    event SamlLinkDelegate OnSendSamlLink;

    event SendCurrentStateDelegate OnSendCurrentState;

    List<IAction> GetPendingConsumerActions();

    IUserAction GetUserActionFromId(string id);

    void RequestNewInput(IUserAction action);

    void RemoveRequest(IUserAction action, bool flag);
}
