/*
 * Base for a per-extension strategy: DeviceScriptHandler looks a handler up by Extension and uses
 * its ProcessStartInfo to launch scripts of that type.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler(string extension)
{
    public readonly string Extension = extension;
    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
}
