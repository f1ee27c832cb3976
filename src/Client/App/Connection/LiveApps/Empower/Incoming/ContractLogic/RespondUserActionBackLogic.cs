/*
 * Looks up the action with the contract's Id and branches on its runtime type: a LoginAction is
 * resubmitted with SubmitWithLinks(true), an MfaAction has the WaitingPush flag that
 * RespondMfaPushContractLogic sets cleared and the current state resent, and any other type, null
 * included, is refused.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// "Back" on an action: a sign-in step returns to the first sign-in step, a push wait stops.
/// </summary>
public class RespondUserActionBackLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        switch (statusProvider.GetUserActionFromId(Contract.Id))
        {
            case LoginAction login:
                login.SubmitWithLinks(true);
                return null;
            case MfaAction mfa:
                mfa.WaitingPush = false;
                statusProvider.SendCurrentState();
                return null;
            default:
                // This reaches the UI as a failed ContractResult through ContractResponse.
                throw new ErrorMessageException($"There is no step to go back from '{Contract.Id}'.");
        }
    }
}
