/*
 * One flag SetKeepCredentialsContractLogic forwards to StatusProvider.SetKeepCredentials.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    public bool KeepCredentials { get; set; }
}
