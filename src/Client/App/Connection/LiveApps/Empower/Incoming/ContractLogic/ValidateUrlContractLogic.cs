using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
}
