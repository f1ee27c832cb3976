using System.IO;
using System.Runtime.CompilerServices;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.Logic;

/// <summary>
/// Packs the log folders (application and driver under logDirectory) with the current session's extra information
/// into a zip, and uploads such a package to the controller of the session that a gateway of it asks for.
/// </summary>
public class LogPackageHandler(string logDirectory)
{
    private readonly ConditionalWeakTable<ITokenProvider, Action<string, string>> _uploaders = new();

    /// <summary>
    /// Asked for the extra information: writes it into the given folder and returns the app shortcuts.
    /// </summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    /// <summary>
    /// The path of a new zip (in the temporary folder) holding the logs and the session information.
    /// </summary>
    public string SaveLogs()
    {
        var sessionFolder = Filesystem.CreateTempDirectory();
        try
        {
            var shortcuts = OnSaveLogs?.Invoke(sessionFolder);
            if (shortcuts != null)
            {
                File.WriteAllText(Path.Combine(sessionFolder, "app-shortcuts.json"), shortcuts.Sites.ToJson());
            }

            var path = Filesystem.CreateTempZipFromPaths(
            [
                (Path.Combine(logDirectory, "application"), "application"),
                (Path.Combine(logDirectory, "driver"), "driver"),
                (sessionFolder, "session")
            ]);
            Log.Info($"Logs saved to '{path}'.");
            return path;
        }
        finally
        {
            Filesystem.RemoveFolder(sessionFolder);
        }
    }

    /// <summary>
    /// Sets how the logs of the session with these tokens reach its controller: upload(zip path, upload id).
    /// </summary>
    public void SetUploader(ITokenProvider session, Action<string, string> upload) => _uploaders.AddOrUpdate(session, upload);

    /// <summary>
    /// Saves the logs and uploads them under the id to the controller of the session; the zip is removed after.
    /// </summary>
    public void UploadLogs(ITokenProvider session, string id)
    {
        if (!_uploaders.TryGetValue(session, out var upload))
        {
            throw new InvalidOperationException("This session has no controller to upload the logs to.");
        }

        var path = SaveLogs();
        try
        {
            upload(path, id);
            Log.Info($"Logs uploaded to the controller as '{id}'.");
        }
        finally
        {
            File.Delete(path);
        }
    }
}
