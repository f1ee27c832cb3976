/*
 * Describes a client running in a browser, using data the browser supplies through
 * SetWebInformation: locale, OS name, device id and a BrowserInformation object. Until that call,
 * the locale and OS name are null and the browser claim holds null. OsInformation derives an OS
 * family from the name, reports "unknown" for version and architecture, and takes the device type
 * from the browser data. Network and privilege queries return empty lists or false. GetLogPaths
 * lists the application and driver subfolders of the log directory.
 */
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

public class WebSystemInformationProvider : ISystemInformationProvider
{
    private readonly string _logDirectory;
    private string? _locale;
    private string? _osName;
    private BrowserInformation? _browser;

    public WebSystemInformationProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        // DeviceInfo is created once, and its DeviceId is filled in later by SetWebInformation.
        DeviceInfo = new DeviceInfo { MachineName = Environment.MachineName, Platform = "web" };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation
    {
        get
        {
            // Recomputed on every read, so it reflects the latest SetWebInformation call.
            var osFamily = ParseFamily(_osName);
            return new Os(_osName, osFamily, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
        }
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

    public string GetClientVersion()
    {
        return ApplicationVersion.Current().Version;
    }

    public ComparableDictionary GetCustomClaims()
    {
        // The null-forgiving operator only silences the compiler; before SetWebInformation the
        // stored value is null.
        return new ComparableDictionary(new Dictionary<string, object> { { "browser", _browser! } });
    }

    /// <summary>
    /// The first matching case wins. "Ubuntu" gives "linux", "macOS Sonoma" gives "macOS", and
    /// "Windows 11" gives "windows"; any other name is returned lowercased, such as "Android"
    /// becoming "android", and null becomes "".
    /// </summary>
    private static string ParseFamily(string? osName)
    {
        var lowerOsName = osName?.ToLower();
        switch (lowerOsName)
        {
            case not null when lowerOsName.Contains("ubuntu")
                               || lowerOsName.Contains("fedora")
                               || lowerOsName.Contains("centos"):
                return "linux";
            case not null when lowerOsName.Contains("macos"):
                return "macOS";
            case not null when lowerOsName.Contains("windows"):
                return "windows";
            default:
                return lowerOsName ?? "";
        }
    }

    public string? GetLocale()
    {
        return _locale;
    }

    public bool IsAdmin()
    {
        return false;
    }

    public bool IsFirewallEnabled()
    {
        return false;
    }

    /// <summary>
    /// Locale is lowercased, so "EN_US" is stored as "en_us"; a null locale throws
    /// NullReferenceException. A non-null browser that is not a BrowserInformation throws
    /// InvalidCastException, and a null browser is stored as null with nothing logged.
    /// </summary>
    public void SetWebInformation(string locale, string osName, string deviceId, object? browser)
    {
        _locale = locale.ToLower();
        _osName = osName;
        DeviceInfo.DeviceId = deviceId;
        _browser = (BrowserInformation?)browser;
        if (_browser != null)
        {
            Log.Info(
                $"Browser: {_browser.Name} {_browser.Version}, " +
                $"Web Engine: {_browser.Engine}, " +
                $"TimeZone: {_browser.TimeZone}, " +
                $"DeviceType: {_browser.DeviceType}, " +
                $"CPUArch: {_browser.CpuArch}, " +
                $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                $"Nr. of Plugins: {_browser.Plugins?.Length}"
            );
        }
    }

    /// <summary>
    /// With a log directory "logs", this yields ("logs/application", "application") and
    /// ("logs/driver", "driver"), using the platform separator.
    /// </summary>
    public IEnumerable<(string, string)> GetLogPaths()
    {
        return
        [
            (Path.Combine(_logDirectory, "application"), "application"),
            (Path.Combine(_logDirectory, "driver"), "driver")
        ];
    }
}
