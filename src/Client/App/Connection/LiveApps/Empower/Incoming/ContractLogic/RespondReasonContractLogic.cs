/*
 * Passes the reason the UI sent to Answer, together with the contract's Id and the tag "reason";
 * whatever Answer returns is what ContractResponse receives.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Gives the reason a gateway asked for.
/// </summary>
public class RespondReasonContractLogic(RespondReasonContract contract) : ContractLogic<RespondReasonContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Answer(statusProvider, Contract.Id, "reason", Contract.Reason);
    }
}
