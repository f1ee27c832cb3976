namespace Shared.Ssl;

public static class SslWrapper
{
    public delegate void LogCallback(string text);

    public enum ShimLogLevel
    {
        Level2
    }

    public enum ShimMumResult
    {
        OK
    }

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level) => throw new NotImplementedException();

    public static string shim_get_ssl_version() => throw new NotImplementedException();

    public static ShimMumResult shim_mum_enable() => throw new NotImplementedException();

    public static void shim_log_device(string message) => throw new NotImplementedException();

    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool flag, bool useDtls, bool useQuic, string p12, string ca, string spaMode, string spaName, string spaKey, string unknown, string clientVersion, out Shared.Vpn.VpnDriverError error) => throw new NotImplementedException();

    public static void shim_disconnect(uint tunnel) => throw new NotImplementedException();

    public static int shim_write(uint tunnel, byte[] packet, int length, int flags) => throw new NotImplementedException();

    public static int shim_unpack(byte compression, byte[] input, int offset, int length, byte[] output, int outputLength) => throw new NotImplementedException();

    public static int shim_pack(byte compression, byte[] input, int length, byte[] output, int outputOffset, int maxLength) => throw new NotImplementedException();
}
