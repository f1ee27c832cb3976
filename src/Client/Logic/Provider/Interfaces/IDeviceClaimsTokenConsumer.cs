/*
 * Exposes the current device claims token and an event raised with each new one.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken DeviceClaimsToken { get; }

    event Action<DeviceClaimsToken> DeviceClaimsUpdated;
}
