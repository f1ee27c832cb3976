using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    IEnumerable<string> GetDnsSuffixes();

    // Only the web provider receives web information.
    void SetWebInformation(string locale, string osName, string deviceId, object browser) { }
}
