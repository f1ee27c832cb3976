/*
 * Removes the error message of every pending ILoginAction and clears the session's error by
 * setting it to null. It then sends the current state once, so the UI drops both.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the errors of the pending sign-in and of the session.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // With no sign-in pending, the loop does nothing and only the session error is cleared.
        foreach (var loginAction in statusProvider.GetPendingConsumerActions().OfType<ILoginAction>())
        {
            loginAction.RemoveErrorMessage();
        }

        statusProvider.SessionDetailsHandler.SetErrorMessage(null);
        statusProvider.SendCurrentState();
        return null;
    }
}
