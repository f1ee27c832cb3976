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

    /// <summary>
    /// Adds the action to the pending ones (or keeps its place when already pending) and tells the UI.
    /// </summary>
    void RequestNewInput(IUserAction action);

    /// <summary>
    /// Removes the action; notify false removes it without telling the UI.
    /// </summary>
    void RemoveRequest(IUserAction action, bool notify);

    void SendWeblink(string url);

    void SendSamlLink(string url, Guid? liveAppInstance);

    void SendCurrentState();
}
