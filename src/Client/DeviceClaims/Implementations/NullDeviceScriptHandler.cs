/*
 * Implements IDeviceScriptHandler without touching disk. CheckScripts reports nothing to download
 * and nothing existing. SaveScriptsAsync completes at once without looking at the download task,
 * and RunDeviceScriptAsync returns an empty output string whatever the arguments.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullDeviceScriptHandler : Interfaces.IDeviceScriptHandler
{
    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist)
    {
        scriptsAlreadyExist = new Dictionary<string, string>();
        return new Dictionary<string, string>();
    }

    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>?> downloadTask)
    {
        return Task.FromResult(true);
    }

    public Task<string?> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken token)
    {
        return Task.FromResult<string?>("");
    }
}
