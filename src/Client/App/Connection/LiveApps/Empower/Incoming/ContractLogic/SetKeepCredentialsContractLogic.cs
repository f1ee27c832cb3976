using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : ContractLogic<SetKeepCredentialsContract>(contract)
{
}
