namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public delegate void LogCallback(string text);

    public enum Fido2ShimLogLevel
    {
        Level2
    }

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) => throw new NotImplementedException();
}
