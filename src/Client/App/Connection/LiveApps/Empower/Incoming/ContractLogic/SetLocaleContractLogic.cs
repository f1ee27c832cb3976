using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
}
