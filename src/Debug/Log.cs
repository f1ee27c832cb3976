using System.IO;

namespace Shared.Debug;

/// <summary>
/// Writes messages at or above Level to the console and, once Directory is set, to
/// application.log in that folder.
/// </summary>
public static class Log
{
    private static readonly object Lock = new();
    private static string _directory;

    public static LogLevel Level { get; set; } = LogLevel.Info;

    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    /// <summary>
    /// The folder of the log file; null writes to the console only.
    /// </summary>
    public static string Directory
    {
        get => _directory;
        set
        {
            if (value != null)
            {
                System.IO.Directory.CreateDirectory(value);
            }
            _directory = value;
        }
    }

    public static void Dump(string message) => Write(LogLevel.Dump, message);

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        if (level < Level)
        {
            return;
        }

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}";
        lock (Lock)
        {
            Console.WriteLine(line);
            if (_directory == null)
            {
                return;
            }
            try
            {
                File.AppendAllText(Path.Combine(_directory, "application.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log line that cannot be written is dropped rather than failing the caller.
            }
        }
    }
}
