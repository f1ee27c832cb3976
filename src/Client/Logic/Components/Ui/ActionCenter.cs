using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// The pending actions of one session, in the order they were first requested. The UI reads them
/// from RPC threads while the session adds and removes them, so every access takes the lock; events
/// are raised outside it.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly object _lock = new();
    private readonly List<IUserAction> _pending = [];

    public AppShortcutStore AppShortcutStore { get; } = new();

    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event SamlLinkDelegate OnSendSamlLink;
    public event SendCurrentStateDelegate OnSendCurrentState;

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_lock)
        {
            return _pending.Cast<IAction>().ToList();
        }
    }

    public IUserAction GetUserActionFromId(string id)
    {
        lock (_lock)
        {
            return _pending.FirstOrDefault(action => action.Id == id);
        }
    }

    public T GetPendingAction<T>() where T : class, IUserAction
    {
        lock (_lock)
        {
            return _pending.OfType<T>().FirstOrDefault();
        }
    }

    public void RequestNewInput(IUserAction action)
    {
        lock (_lock)
        {
            if (!_pending.Contains(action))
            {
                _pending.Add(action);
            }
        }

        Log.Debug($"Action '{action.Type}' ({action.Id}) pending.");
        OnPendingConsumerActionsUpdated?.Invoke();
    }

    public void RemoveRequest(IUserAction action, bool notify)
    {
        bool removed;
        lock (_lock)
        {
            removed = _pending.Remove(action);
        }

        if (removed && notify)
        {
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Removes every pending action of the given type (or a subtype); returns how many went.
    /// </summary>
    public int RemoveRequests(Type actionType, bool notify = true)
    {
        int removed;
        lock (_lock)
        {
            removed = _pending.RemoveAll(actionType.IsInstanceOfType);
        }

        if (removed > 0 && notify)
        {
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        return removed;
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }
}
