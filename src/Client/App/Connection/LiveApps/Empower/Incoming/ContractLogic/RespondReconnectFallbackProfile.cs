using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Goes back from the fallback profile to the preferred one.
/// </summary>
public class RespondReconnectFallbackProfile(RespondGenericContract contract) : ContractLogic<RespondGenericContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        return Answer(statusProvider, Contract.Id, "reconnectFallbackProfile", "reconnect");
    }
}
