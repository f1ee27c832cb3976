/*
 * Log severities in ascending order, which Log compares against its Level.
 */
namespace Shared.Debug;

public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
