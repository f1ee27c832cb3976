/*
 * Contract for device network monitoring. Initialize, Process and ResetTimeout have empty default
 * bodies, so implementations may leave any of them out.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public interface IDeviceNetworkLogic : IDisposable
    {
        event Suspend? OnSuspend;
        event Resume? OnResume;
        event IpAddressChange? OnIpAddressChange;
        virtual void Initialize() { }

        virtual void Process(Time currentTime) { }
        virtual void ResetTimeout(int? addSeconds = null) { }
    }
}
