using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic(LoginCredentialsContract contract, string cryptoKey) : ContractLogic<LoginCredentialsContract>(contract)
{
}
