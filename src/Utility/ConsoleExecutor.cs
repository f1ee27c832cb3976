/*
 * Runs a program or a shell command line with both output streams redirected as UTF-8 and returns
 * a ProcessResult. ExecuteShellAsync picks the shell from the detected OS and passes it the
 * command through ExecuteAsync. ExecuteAsync waits for exit under two cancellation sources. The
 * first fires at the timeout and stops the wait for exit. The second fires 5000 ms later and
 * bounds the stream reads and the wait after a kill. A start that reports failure throws
 * InvalidOperationException.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using System.Text;

namespace Shared.Utility;

public static class ConsoleExecutor
{
    /// <summary>
    /// Holds one run's outcome; ExitCode is null exactly when TimedOut is true.
    /// </summary>
    public class ProcessResult
    {
        public int? ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
        public bool TimedOut { get; set; }
        public string FullOutput
        {
            get
            {
                // Joins stdout, a blank line, stderr, another blank line, then either the timeout
                // marker or the exit code line, so an empty stream still leaves its separator in
                // place.
                return $"{StandardOutput}{Environment.NewLine}{Environment.NewLine}{StandardError}{Environment.NewLine}{Environment.NewLine}{(TimedOut ? "[Process timed out]" : $"Process has exited with code {ExitCode}")}";
            }
        }
    }

    public static async Task<ProcessResult> ExecuteShellAsync(string arguments, int timeoutMilliseconds = 10000)
    {
        var fileName = "/bin/sh";
        string args = "-c";

        if (PlatformInformation.DetectOs() == Shared.Debug.OperatingSystem.Windows)
        {
            fileName = "cmd.exe";
            args = "/C";
        }

        // Wraps the whole command in double quotes after the shell switch, e.g. "ls -l" on a
        // non-Windows host becomes the arguments: -c "ls -l".
        arguments = $"{args} \"{arguments}\"";

        return await ExecuteAsync(fileName, arguments, timeoutMilliseconds);
    }

    public static async Task<ProcessResult> ExecuteAsync(string fileName, string arguments, int timeoutMilliseconds = 10000)
    {
        Log.Debug($"Running '''{fileName} {arguments}''' with timeout {timeoutMilliseconds}ms.");

        // UseShellExecute must be false for the standard streams to be redirected.
        var processStartInfo = new ProcessStartInfo()
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process();

        process.StartInfo = processStartInfo;

        // Disable raising events unless necessary to reduce overhead
        process.EnableRaisingEvents = false;

        // Start the process
        if (!process.Start())
            throw new InvalidOperationException("Failed to start process.");

        using
        var finalCancellationTokenSource =
              new CancellationTokenSource(timeoutMilliseconds + 5000);

        // Start reading the output and error streams asynchronously with ConfigureAwait(false)
        ConfiguredTaskAwaitable<string> stdoutTask, stderrTask;

        {
            // Both reads start before the wait for exit so the pipes are drained while the process
            // runs; a child blocked on a full pipe would otherwise never exit.
            stdoutTask = process.StandardOutput.ReadToEndAsync(finalCancellationTokenSource.Token)
                .ConfigureAwait(false);

            stderrTask = process.StandardError.ReadToEndAsync(finalCancellationTokenSource.Token)
                .ConfigureAwait(false);

            // Create a cancellation token source with the specified timeout
            using var cancellationTokenSource = new CancellationTokenSource(timeoutMilliseconds);
            bool timedOut = false;

            try
            {
                // Wait for the process to exit
                await process
                     .WaitForExitAsync(cancellationTokenSource.Token)
                      .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when the first token fires before exit; the process is then killed and
                // the result has no exit code.
                Log.Warn(
                    $"Process '''{fileName} {arguments}''' timed out after {timeoutMilliseconds} milliseconds.");

                timedOut = true;

                // Terminate the process if it timed out
                try
                {
                    if (!process.HasExited)
                    {
                        Log.Debug($"Killing process '''{fileName} {arguments}'''.");

                        // Passing true kills the whole process tree, not just the shell started
                        // here.
                        process.Kill(true);

                        // Ensure the process has fully terminated
                        await process.WaitForExitAsync(finalCancellationTokenSource.Token)
                             .ConfigureAwait(false);
                    }
                }
                catch { /* Process may have already exited */ }
            }

            // These complete once the pipes close after exit or kill; if the later token fires
            // first, cancellation propagates to the caller uncaught.
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            Log.Debug($"Process '''{fileName} {arguments}''' completed.\n"
                + $"stdout: {stdout}\n"
                + $"stderr: {stderr}\n"
                + $"exit code: {process.ExitCode}\n"
                + $"timed out: {timedOut}");

            // Outputs are trimmed, so leading and trailing whitespace and newlines are dropped.
            return new ProcessResult
            {
                ExitCode = timedOut ? null : process.ExitCode,   // No exit code if timed out
                StandardOutput = stdout.Trim(),
                StandardError = stderr.Trim(),
                TimedOut = timedOut
            };
        }
    }
}
