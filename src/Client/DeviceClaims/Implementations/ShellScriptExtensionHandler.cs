using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Runs ".sh" device scripts with /bin/sh, so they need no execute permission.
/// </summary>
public class ShellScriptExtensionHandler() : ScriptExtensionHandler(".sh")
{
    public override ProcessStartInfo CreateProcessInfo(string filePath, string args) => new("/bin/sh", $"\"{filePath}\" {args}");
}
