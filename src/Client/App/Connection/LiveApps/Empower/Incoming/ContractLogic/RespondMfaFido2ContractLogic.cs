/*
 * Clears the Fido2Pin of the pending MfaAction with the id to null before submitting, so the
 * submission carries no key PIN. An unknown id throws ErrorMessageException.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an MFA request with the security key.
/// </summary>
public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<MfaAction>(statusProvider, Contract.Id);
        action.Fido2Pin = null;
        action.Submit();
        return null;
    }
}
