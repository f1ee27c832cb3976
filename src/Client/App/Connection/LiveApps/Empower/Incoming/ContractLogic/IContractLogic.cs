namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public interface IContractLogic
{

}
