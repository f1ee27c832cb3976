/*
 * Finds the pending ProfileConfigurationUpdateAction whose id the UI sent and submits it; the
 * request carries nothing but that id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Applies the profile configuration the controller pushed.
/// </summary>
public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        FindById<ProfileConfigurationUpdateAction>(statusProvider, Contract.Id).Submit();
        // ContractResponse wraps this null as a success with no value.
        return null;
    }
}
