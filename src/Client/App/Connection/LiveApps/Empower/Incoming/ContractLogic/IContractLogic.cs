using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One UI request: runs against the status provider (and through it the current session) and
/// returns what the UI gets back. A refusal the user should see is an ErrorMessageException.
/// </summary>
public interface IContractLogic
{
    object Execute(StatusProvider statusProvider);
}
