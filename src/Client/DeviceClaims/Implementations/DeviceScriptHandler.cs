/*
 * Checks, stores and runs device scripts inside the folder given by ISettingsManager.ScriptsPath.
 * CheckScripts splits the controller's checksum list into scripts that must be downloaded and
 * scripts whose local file already matches its SHA-256. SaveScriptsAsync writes the downloaded
 * files and reads them back. RunDeviceScriptAsync launches a script once its download task yields
 * a path. Matching or newly written files stay open read-only with read-only sharing in
 * _lockedFiles, so other openers can only read them until CleanUp closes them all. Every filename
 * first passes GetScriptPath, which rejects names that resolve outside the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

[UsedImplicitly]
public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Lookup uses the lowercased Path.GetExtension value, which includes the dot, such as ".sh".
    /// Keys only match if they are lowercase and start with a dot.
    /// </summary>
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
    private readonly List<FileStream> _lockedFiles = [];

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler>? extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        foreach (var handler in extensionHandlers ?? [])
        {
            // Dictionary.Add throws ArgumentException if two handlers give the same extension.
            _extensionHandlers.Add(handler.Extension, handler);
        }
    }

    /// <summary>
    /// Both dictionaries map a script Name to its path. A script rejected by GetScriptPath appears
    /// in neither, and a Name that repeats in the list makes Add throw ArgumentException.
    /// </summary>
    public Dictionary<string, string> CheckScripts(
        List<DeviceScriptChecksumContract> scriptChecksums,
        out Dictionary<string, string> scriptsAlreadyExist
    )
    {
        var scriptsToDownload = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();

        foreach (var scriptChecksum in scriptChecksums)
        {
            var scriptPath = GetScriptPath(scriptChecksum.Filename);
            if (scriptPath == null)
            {
                Log.Warn($"Device script filename '{scriptChecksum.Filename}' is outside of the scripts folder. Skipping it.");
                continue;
            }

            if (File.Exists(scriptPath))
            {
                // The file is opened before hashing and stays open on a match, so its verified
                // content cannot be rewritten before it runs.
                var fileStream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(fileStream);
                if (CalculateHashAndCompare(fileStream, scriptChecksum.ChecksumSha256))
                {
                    scriptsAlreadyExist.Add(scriptChecksum.Name, scriptPath);
                    continue;
                }

                Log.Warn($"Checksum of local file '{scriptChecksum.Filename}' is invalid - trigger re-download");
                // On a mismatch the stream is released so the download can overwrite the file.
                _lockedFiles.Remove(fileStream);
                fileStream.Close();
            }

            scriptsToDownload.Add(scriptChecksum.Name, scriptPath);
        }

        return scriptsToDownload;
    }

    /// <summary>
    /// Combines the filename with the scripts folder
    /// </summary>
    /// <param name="filename">Filename of device script</param>
    /// <returns>Path of the script, or null if it does not lie inside the scripts folder</returns>
    private string? GetScriptPath(string filename)
    {
        // An empty ScriptsPath is checked against the current directory. For example, with
        // ScriptsPath "scripts", "../x.sh" gives the relative path "../x.sh" and returns null,
        // while "a/b.sh" stays inside and returns "scripts/a/b.sh". Names that resolve to the
        // folder itself, to its parent, or to another drive (where GetRelativePath gives a rooted
        // result) are also rejected.
        var scriptsPath = _settingsManager.ScriptsPath;
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
        var fullPath = Path.GetFullPath(Path.Combine(basePath, filename));
        var relativePath = Path.GetRelativePath(basePath, fullPath);
        if (relativePath == "." || relativePath == ".." ||
            relativePath.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
            Path.IsPathRooted(relativePath))
        {
            return null;
        }

        // Built from the unresolved ScriptsPath, so when that setting is relative the result is
        // relative to the current directory.
        return Path.Combine(scriptsPath, filename);
    }

    /// <summary>
    /// Calculates has of current file and compares it with checksum
    /// </summary>
    /// <param name="fileStream">Filestream of device script</param>
    /// <param name="scriptChecksum">Checksum provided by controller</param>
    /// <returns>True if checksum matches</returns>
    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        // The checksum is read as hex in pairs, so "0aFF" becomes [0x0A, 0xFF]. A non-hex pair
        // throws FormatException and an odd length throws on the last Substring. A length that
        // differs from the 32-byte hash returns false. The hash is read from the stream's current
        // position, which is the start for a new stream.
        using var sha256 = SHA256.Create();
        var checksum = Enumerable
            .Range(0, scriptChecksum.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16)).ToArray();

        return sha256.ComputeHash(fileStream).SequenceEqual(checksum);
    }

    /// <summary>
    /// The continuation runs on the default scheduler after the download task finishes. If the
    /// download faulted, task.Result throws an AggregateException; it matches neither catch clause
    /// below and faults the returned task without a log entry.
    /// </summary>
    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>?> downloadTask)
    {
        return downloadTask.ContinueWith(task =>
        {
            try
            {
                foreach (var script in task.Result ?? [])
                {
                    var path = GetScriptPath(script.Filename);
                    if (path == null)
                    {
                        Log.Warn($"Device script filename '{script.Filename}' is outside of the scripts folder. Skipping it.");
                        continue;
                    }

                    Log.Info($"Saving device script '{script.Name}' to '{path}'.");
                    // Runs for each script; the call is repeated on every pass.
                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    File.WriteAllBytes(path, script.File);
                    SetFilePermissions(path);

                    // The file is reread through a read-only, read-shared stream. The stream stays
                    // locked only if both length and bytes equal the downloaded content.
                    var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(fileStream);
                    if (fileStream.Length == script.File.Length)
                    {
                        var fileInBytes = new byte[fileStream.Length];
                        fileStream.Read(fileInBytes, 0, (int)fileStream.Length);
                        if (fileInBytes.SequenceEqual(script.File))
                        {
                            continue;
                        }
                    }

                    // On a length or content mismatch, the lock is released, the stream is dropped
                    // from the list and the file is deleted.
                    Log.Warn($"Device script '{script.Name}' is tampered before execution. Skipping it.");
                    fileStream.Dispose();
                    _lockedFiles.Remove(fileStream);
                    File.Delete(path);
                }
            }
            catch (IOException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
            catch (SystemException e)
            {
                Log.Warn($"Error during saving scripts. {e.Message}");
                throw;
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Hook called after writing and before the read-back; it does nothing here, and subclasses
    /// override it.
    /// </summary>
    protected virtual void SetFilePermissions(string filePath)
    {
    }

    /// <summary>
    /// Runs on a long-running continuation. If cancellationToken is cancelled before the download
    /// finishes, the continuation never runs and the returned task is cancelled. A failed download
    /// surfaces as an AggregateException from Result, which is logged, and the result is null; null
    /// is also returned when the file is missing.
    /// </summary>
    public Task<string?> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout,
        CancellationToken cancellationToken)
    {
        return scriptDownloadTask.ContinueWith(
            _ =>
            {
                try
                {
                    var path = scriptDownloadTask.Result;
                    if (!File.Exists(path))
                    {
                        Log.Warn($"Script file '{path}' doesn't exist.");
                        return null;
                    }

                    // A path with no extension gives "", which matches a handler only if one is
                    // registered under "".
                    var extension = Path.GetExtension(path)?.ToLower();
                    ProcessStartInfo? processStartInfo = null;
                    // With no matching handler, processStartInfo stays null and only the path,
                    // args and timeout are passed on.
                    if (extension != null && _extensionHandlers.ContainsKey(extension))
                    {
                        processStartInfo = _extensionHandlers[extension].CreateProcessInfo(path, args);
                    }

                    return ProcessExecution.RunProcessAndGetOutput(path, args, processStartInfo, timeout);
                }
                catch (AggregateException e)
                {
                    Log.Warn("Script download failed. Reason: " + e.InnerException?.Message);
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected error while running device script. " + e);
                }

                return null;
            }, cancellationToken, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Closes every held stream and empties the list, after which the script files are no longer
    /// held open.
    /// </summary>
    public void CleanUp()
    {
        foreach (var lockedFile in _lockedFiles)
        {
            lockedFile.Dispose();
        }

        _lockedFiles.Clear();
    }
}
