using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Cancels the pending sign-in; its handler decides what cancelling stops.
/// </summary>
public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindPending<ILoginAction>(statusProvider, "No sign-in is pending.").Cancel();
        return null;
    }
}
