using System.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// A contract logic over the contract the UI sent.
/// </summary>
public abstract class ContractLogic<TContract>(TContract contract) : IContractLogic
{
    protected TContract Contract { get; } = contract;

    // Contract logics of later parts override this.
    public virtual object Execute(StatusProvider statusProvider) => throw new NotImplementedException();

    /// <summary>
    /// The pending action of the kind, or an ErrorMessageException with notPendingMessage.
    /// </summary>
    protected static T FindPending<T>(StatusProvider statusProvider, string notPendingMessage) where T : class =>
        statusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault()
        ?? throw new ErrorMessageException(notPendingMessage);
}
