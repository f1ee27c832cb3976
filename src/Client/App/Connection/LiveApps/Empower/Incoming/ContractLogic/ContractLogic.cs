namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public abstract class ContractLogic<TContract> : IContractLogic
{
    public ContractLogic(TContract contract) { }
}
