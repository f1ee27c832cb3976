/*
 * Answers the pending renewExternal prompt whose id the UI sent, with a null answer.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Renews the sign-in at the external identity provider.
/// </summary>
public class RespondRenewExternalContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        // A missing id, or a prompt of another type, throws ErrorMessageException, which the UI
        // sees as a refusal.
        return Answer(statusProvider, Contract.Id, "renewExternal", null);
    }
}
