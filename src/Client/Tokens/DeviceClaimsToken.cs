using System.Collections.Generic;

namespace Shared.Client.Tokens;

/// <summary>
/// Claims the device makes about itself, sent unsigned as the "untrustedClaimsToken".
/// </summary>
public class DeviceClaimsToken
{
    public DeviceClaimsToken(Dictionary<string, object> claims)
    {
        Claims = claims ?? new Dictionary<string, object>();
    }

    public Dictionary<string, object> Claims { get; }
}
