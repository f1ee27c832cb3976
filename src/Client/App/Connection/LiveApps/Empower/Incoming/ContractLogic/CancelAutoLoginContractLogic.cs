using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stops automatic sign-in: it is not tried again. The ongoing automatic sign-in actions get a cancel, but a sign-in
/// already in flight still completes (the login handler does not listen to the cancel during auto-login).
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = false;
        foreach (var action in statusProvider.GetPendingConsumerActions().OfType<AuthenticationLoginAction>().Where(a => a.AutoLoginOngoing))
        {
            action.AutoLoginOngoing = false;
            action.Cancel();
        }

        statusProvider.SendCurrentState();
        return null;
    }
}
