// Stand-in for the native FIDO2 authenticator shim (the fido2 library the client P/Invokes). For now it only keeps the
// log callback; the authenticator calls are added with the FIDO2 sign-in.
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    private static LogCallback _logCallback;

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level)
    {
        _logCallback = callback;
        _logCallback?.Invoke($"FIDO2 stand-in logging enabled at {level}.");
    }
}
