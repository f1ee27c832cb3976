using System.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// A contract logic over the contract the UI sent.
/// </summary>
public abstract class ContractLogic<TContract>(TContract contract) : IContractLogic
{
    protected TContract Contract { get; } = contract;

    public abstract object Execute(StatusProvider statusProvider);

    /// <summary>
    /// The pending action of the kind, or an ErrorMessageException with notPendingMessage.
    /// </summary>
    protected static T FindPending<T>(StatusProvider statusProvider, string notPendingMessage) where T : class =>
        statusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault()
        ?? throw new ErrorMessageException(notPendingMessage);

    /// <summary>
    /// The pending action with the id, of the class T (and, when types are given, of one of them), or an
    /// ErrorMessageException.
    /// </summary>
    protected static T FindById<T>(StatusProvider statusProvider, string id, params string[] types) where T : class, IUserAction =>
        statusProvider.GetUserActionFromId(id) is T action && (types.Length == 0 || types.Contains(action.Type))
            ? action
            : throw new ErrorMessageException($"There is no pending action '{id}' to answer.");

    /// <summary>
    /// Answers the pending prompt of the type with the id.
    /// </summary>
    protected static object Answer(StatusProvider statusProvider, string id, string type, string answer)
    {
        FindById<UserPromptAction>(statusProvider, id, type).Submit(answer);
        return null;
    }
}
