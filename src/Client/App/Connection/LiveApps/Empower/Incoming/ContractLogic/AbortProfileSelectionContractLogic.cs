using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class AbortProfileSelectionContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
}
