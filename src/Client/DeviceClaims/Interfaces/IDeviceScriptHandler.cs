using System.Collections.Generic;
using System.Threading;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Keeps the device scripts the controller asks for and runs them for on-demand claims.
/// </summary>
public interface IDeviceScriptHandler
{
    Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist);

    Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>?> downloadTask);

    Task<string?> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout,
        CancellationToken cancellationToken);
}
