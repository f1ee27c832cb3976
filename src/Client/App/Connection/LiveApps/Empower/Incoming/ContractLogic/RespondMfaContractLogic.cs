/*
 * Finds the pending MfaAction by id, puts the contract's Pin into its Otp and submits it. Unlike
 * the on-boarding code sign-in, it finds the action by id and uses a plain Submit.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers an MFA request with the code.
/// </summary>
public class RespondMfaContractLogic(RespondMfaContract contract) : ContractLogic<RespondMfaContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var action = FindById<MfaAction>(statusProvider, Contract.Id);
        action.Otp = Contract.Pin;
        action.Submit();
        return null;
    }
}
