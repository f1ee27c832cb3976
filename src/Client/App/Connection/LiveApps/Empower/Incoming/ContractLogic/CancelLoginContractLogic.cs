using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class CancelLoginContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
}
