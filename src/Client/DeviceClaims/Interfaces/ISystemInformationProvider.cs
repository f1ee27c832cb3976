/*
 * Describes this device for claims: its operating system, identity, client version, locale, admin
 * rights, network interfaces, MAC addresses, DNS suffixes and firewall state. SetWebInformation
 * has an empty default body, so only implementations that override it react.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    Os OsInformation { get; }

    DeviceInfo DeviceInfo { get; }

    bool IsAdmin();

    string GetClientVersion();

    string GetLocale();

    ComparableDictionary GetCustomClaims();

    ComparableList GetMacAddresses();

    ComparableList GetFilteredMacAddresses();

    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    IEnumerable<string> GetDnsSuffixes();

    bool IsFirewallEnabled();

    // Only the web provider receives web information.
    void SetWebInformation(string locale, string osName, string deviceId, object browser) { }
}
