using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Shared.Extensions;
using Shared.Debug;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Utility;

/// <summary>
/// Tries to open the URL with the registered handler
/// </summary>
public static class ProcessExecution
{
    /// <summary>
    /// With shell execute the OS opens the URL with the handler registered for its scheme. Returns
    /// false when no new process is reported. Only Win32Exception becomes ErrorMessageException.
    /// </summary>
    public static bool OpenUrl(string url)
    {

        var processInfo = new ProcessStartInfo()
        {
            FileName = url,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            UseShellExecute = true,
            ErrorDialog = true
        };

        try
        {
            return Process.Start(processInfo) != null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Error($"Something went wrong when launching URL '{url}' with message '{e.Message}'");
            throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
        }
    }

    /// <summary>
    /// The URL is the first argument and the extra arguments follow in order.
    /// </summary>
    public static bool OpenUrl(string browserPath, string url, params string[] arguments)
    {
        var processInfo = new ProcessStartInfo()
        {
            FileName = browserPath,
            ArgumentList = { url },
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            UseShellExecute = true,
            ErrorDialog = true
        };
        foreach (var argument in arguments)
        {
            processInfo.ArgumentList.Add(argument);
        }

        try
        {
            return Process.Start(processInfo) != null;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Error($"Something went wrong when launching URL '{string.Join(" ", arguments)}' with message '{e.Message}'");
            throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
        }
    }

    /// <summary>
    /// Returns trimmed stdout, or null on timeout. A supplied processInfo is changed in place to
    /// redirect both streams without a shell. The worst-case wait is 1.5 × timeout, e.g. 5000 +
    /// 2500 = 7500 ms.
    /// </summary>
    public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo processInfo = null, int timeout = 5000, bool onlyLogError = false)
    {
        var stopWatch = new Stopwatch();

        stopWatch.Start();

        if (processInfo == null)
        {
            processInfo = new ProcessStartInfo(path, args);
        }

        // Redirect the standard output and error for reading
        processInfo.RedirectStandardOutput = true;
        processInfo.RedirectStandardError = true;
        processInfo.UseShellExecute = false;
        processInfo.CreateNoWindow = true;

        // Capture the standard output and error
        StringBuilder stdout = new StringBuilder();
        StringBuilder stderr = new StringBuilder();

        using var process = new Process { StartInfo = processInfo };

        // One signal per stream: a null Data marks that stream's end of file.
        var allEof = new CountdownEvent(2);

        process.OutputDataReceived += (_, e) => {
            if (e.Data is null) allEof.Signal();
            else stdout.AppendLine(e.Data);
        };

        process.ErrorDataReceived += (_, e) => {
            if (e.Data is null) allEof.Signal();
            else stderr.AppendLine(e.Data);
        };

        // Handlers are attached before Start, and line reading can only begin after Start.
        process.Start();

        // begin reading lines from the streams
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Wait for the process to exit or until the timeout expires
        if (process.WaitForExit(timeout))
        {
            // wait for both OutputDataRead and ErrorDataRead events to both fire with no data (end of
            // file for their streams)
            // only wait for half of timeout for this, so not to exceed it even if the timeout was for
            // some reason too small for this to finish (such as the process output a lot of data).
            // That a process exits but its streams are not closed is in that case the edge case
            allEof.Wait(timeout / 2);

            stopWatch.Stop();

            // Get the captured standard output and error
            string stdoutStr = stdout.ToString().Trim();

            // Newlines are escaped so the log entry stays on one line.
            string printableStdout = stdoutStr.Replace(Environment.NewLine, "\\n").Trim();

            Log.Debug("Full stdout: " + printableStdout);

            // Only the first 100 characters are kept, followed by the full length, e.g. 250
            // characters become the first 100 plus "...[250]".
            if (printableStdout.Length > 100)
            {
                int len = printableStdout.Length;
                printableStdout = $"{printableStdout.Substring(0, 100)}...[{len}]";
            }

            if (!onlyLogError)
                Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                    $"stdout: \"{printableStdout}\", " +
                    $"stderr: \"{stderr.ToString().Trim()}\", " +
                    $"elapsed: {stopWatch.Elapsed.TotalMilliseconds}ms");
            else
                Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                $"stderr: \"{stderr.ToString().Trim()}\", " +
                $"elapsed: {stopWatch.Elapsed.TotalMilliseconds}ms");


            return stdoutStr;
        }

        // process exceeded timeout. We kill it
        stopWatch.Stop();

        Log.Warn($"Process '{path} {args}' took longer ({stopWatch.Elapsed.TotalMilliseconds}ms) " +
            $"than the timeout of {timeout} milliseconds. Killing it.");

        try
        {
            // Kill() without true ends only this process, not its children.
            process.Kill();
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to kill process '{path}'. " + ex.Message);
        }

        return null;
    }
}
