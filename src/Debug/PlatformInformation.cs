/*
 * Identifies the running operating system and formats its name, version and architecture as one
 * line for diagnostics.
 */
using System.Runtime.InteropServices;

namespace Shared.Debug;

public static class PlatformInformation
{
    public static OperatingSystem DetectOs()
    {
        if (System.OperatingSystem.IsWindows())
        {
            return OperatingSystem.Windows;
        }
        if (System.OperatingSystem.IsAndroid())
        {
            return OperatingSystem.Android;
        }
        if (System.OperatingSystem.IsIOS())
        {
            return OperatingSystem.Ios;
        }
        if (System.OperatingSystem.IsMacOS())
        {
            return OperatingSystem.MacOs;
        }
        // A platform that passes none of the five checks above yields Unknown.
        return System.OperatingSystem.IsLinux() ? OperatingSystem.Linux : OperatingSystem.Unknown;
    }

    /// <summary>
    /// The OS name, version and architecture, e.g. "Linux 6.1.0 (X64)".
    /// </summary>
    public static string PrintOs()
    {
        // Environment.OSVersion.Version gives only the numeric version, so the string joins the
        // enum name, that number and the architecture.
        return $"{DetectOs()} {Environment.OSVersion.Version} ({RuntimeInformation.OSArchitecture})";
    }
}
