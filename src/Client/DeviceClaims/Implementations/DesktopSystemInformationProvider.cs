using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Reads this machine with .NET's cross-platform APIs. The device id is made once and kept in
/// "device-id" of the data folder. .NET tells no firewall state or custom claims: false and empty.
/// </summary>
public class DesktopSystemInformationProvider : ISystemInformationProvider
{
    public DesktopSystemInformationProvider(string dataFolder)
    {
        var path = Path.Combine(dataFolder, "device-id");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, Guid.NewGuid().ToString());
        }

        DeviceInfo = new DeviceInfo { DeviceId = File.ReadAllText(path).Trim(), MachineName = Environment.MachineName, Platform = "desktop" };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation => new(RuntimeInformation.OSDescription, PlatformInformation.DetectOs().ToString().ToLower(),
        Environment.OSVersion.Version.ToString(), "desktop", RuntimeInformation.OSArchitecture.ToString().ToLower(), Environment.MachineName);

    /// <summary>
    /// Root on Unix, an elevated administrator on Windows.
    /// </summary>
    public bool IsAdmin() => Environment.IsPrivilegedProcess;

    public string GetClientVersion() => ApplicationVersion.Current().Version;

    public string GetLocale() => CultureInfo.CurrentCulture.Name.Replace('-', '_').ToLower();

    public ComparableDictionary GetCustomClaims() => new(new());

    public ComparableList GetMacAddresses() => MacAddresses(NetworkInterface.GetAllNetworkInterfaces());

    public ComparableList GetFilteredMacAddresses() => MacAddresses(GetFilteredNetworkInterfaces());

    /// <summary>
    /// Empty and all-zero (loopback) addresses are left out.
    /// </summary>
    private static ComparableList MacAddresses(IEnumerable<NetworkInterface> interfaces) =>
        [.. interfaces.Select(n => n.GetPhysicalAddress().ToString()).Where(mac => mac.Trim('0') != "")];

    /// <summary>
    /// The interfaces that are up, not loopback or tunnel.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    /// <summary>
    /// On Linux .NET reads them from the search line of /etc/resolv.conf.
    /// </summary>
    public IEnumerable<string> GetDnsSuffixes() =>
        GetFilteredNetworkInterfaces().Select(n => n.GetIPProperties().DnsSuffix).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

    public bool IsFirewallEnabled() => false;
}
