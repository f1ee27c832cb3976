/*
 * Do-nothing implementation: its events are never raised, and all three methods use the
 * interface's empty defaults.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;
    
    public NullDeviceNetworkLogic()
    {
    }

    public void Dispose()
    {
    }
}
