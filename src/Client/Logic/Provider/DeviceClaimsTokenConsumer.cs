using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the device claims token of a session for the gateways; setting a new one tells them to send it.
/// </summary>
public class DeviceClaimsTokenConsumer : IDeviceClaimsTokenConsumer
{
    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    public void Update(DeviceClaimsToken deviceClaimsToken)
    {
        DeviceClaimsToken = deviceClaimsToken;
        DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
    }
}
