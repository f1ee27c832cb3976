/*
 * Returns the sites held by the app shortcut store as the request's result; it changes no state
 * and sends no current state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The entitled sites with their apps.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return statusProvider.AppShortcutStore.Sites;
    }
}
