using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : ContractLogic<RespondCredentialsContract>(contract)
{
}
