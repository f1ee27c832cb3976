/*
 * Returns fixed device information: not admin, client version "1.0", locale "en_us", a single
 * custom claim, empty MAC, interface and DNS lists, and firewall off. The only live value is the
 * OS name, read from PlatformInformation on each access.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullSystemInformationProvider : ISystemInformationProvider
{
    public Os OsInformation
    {
        get
        {
            // The printed OS string serves as both name and family in the returned Os.
            var osName = PlatformInformation.PrintOs();
            // Reads DeviceInfo, which is a new instance each time, so the machine name passed here
            // is always null.
            return new(osName, osName, "x", "desktop", "x64", DeviceInfo.MachineName);
        }
    }

    /// <summary>
    /// Each read builds a new object with a new Guid, so two reads give different DeviceIds.
    /// </summary>
    public DeviceInfo DeviceInfo => new()
    {
        DeviceId = Guid.NewGuid().ToString(),
        MachineName = null,
        Platform = "all"
    };

    public bool IsAdmin()
    {
        return false;
    }

    public string GetClientVersion()
    {
        return "1.0";
    }

    public string GetLocale()
    {
        return "en_us";
    }

    public ComparableDictionary GetCustomClaims()
    {
        return new ComparableDictionary(new Dictionary<string, object>
        {
            { "custom", "custom1" }
        });
    }

    public ComparableList GetMacAddresses()
    {
        return [];
    }

    public ComparableList GetFilteredMacAddresses()
    {
        return GetMacAddresses();
    }

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        return [];
    }

    public IEnumerable<string> GetDnsSuffixes()
    {
        return [];
    }

    public bool IsFirewallEnabled()
    {
        return false;
    }
}
