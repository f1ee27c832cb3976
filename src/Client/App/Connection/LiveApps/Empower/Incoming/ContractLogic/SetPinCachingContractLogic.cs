using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
}
