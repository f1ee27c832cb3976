namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriverControlChannelCommunication
{

}
