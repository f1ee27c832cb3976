// Stand-in for the native TLS tunnel shim (the ssl shim library the client P/Invokes). It opens TLS over TCP with
// SslStream, presents the PKCS#12 client certificate, checks the gateway against the given CA, and moves the tunnel's
// packets as they are: each packet starts with a 4-byte header [type, subtype, length high, length low] where the
// length counts the bytes after the header. DTLS and QUIC are carried over the same TLS/TCP transport.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    public delegate void LogCallback(string text);

    public enum ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    public enum ShimMumResult
    {
        OK,
        Failed
    }

    private const byte Uncompressed = 0;
    private const byte ZlibCompression = 2;
    private const int PacketHeaderSize = 4;

    private sealed class Tunnel
    {
        public string Name;
        public TcpClient Client;
        public SslStream Stream;
        public readonly object WriteLock = new();
        public readonly byte[] Header = new byte[PacketHeaderSize];
    }

    private static readonly Dictionary<uint, Tunnel> Tunnels = new();
    private static uint _nextTunnel;
    private static LogCallback _logCallback;

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level)
    {
        _logCallback = callback;
        shim_log_device($"Logging enabled at {level}.");
    }

    public static string shim_get_ssl_version() => $"managed TLS shim stand-in (SslStream, .NET {Environment.Version})";

    /// <summary>
    /// Multi-user mode lets tunnels of several users live in one process; the managed tunnel table always allows it.
    /// </summary>
    public static ShimMumResult shim_mum_enable() => ShimMumResult.OK;

    public static void shim_log_device(string message)
    {
        _logCallback?.Invoke(message);
    }

    /// <summary>
    /// Opens the tunnel. host is the gateway's name (empty when it was given as an address), ip the address to reach.
    /// p12 is the base64 PKCS#12 client certificate with its key, ca the PEM (or base64 DER) CA. Returns 0 and an error
    /// on failure; a connection problem is <see cref="VpnErrorCode.ConnectionFailed"/> so the caller retries.
    /// </summary>
    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool flag, bool useDtls, bool useQuic, string p12, string ca, string spaMode, string spaName, string spaKey, string unknown, string clientVersion, out VpnDriverError error)
    {
        X509Certificate2 clientCertificate;
        X509Certificate2 caCertificate;
        try
        {
            clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            error = new VpnDriverError(VpnErrorCode.BadClientCertificate, $"client certificate unreadable: {e.Message}");
            return 0;
        }

        try
        {
            caCertificate = LoadCertificate(ca);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            error = new VpnDriverError(VpnErrorCode.BadCACertificate, $"CA certificate unreadable: {e.Message}");
            return 0;
        }

        if (!string.IsNullOrEmpty(spaMode) && !string.IsNullOrEmpty(spaKey))
        {
            shim_log_device($"{name}: SPA mode '{spaMode}' with key '{spaName}' (no SPA packet in the stand-in)");
        }

        var target = string.IsNullOrEmpty(host) ? ip : host;
        var transport = useDtls ? "dtls" : useQuic ? "quic" : "tls";
        shim_log_device($"{name}: connecting to {target}:{port} ({ip}) over {transport}, client {clientVersion}");

        var validation = VpnErrorCode.None;
        var validationMessage = "";
        var client = new TcpClient { NoDelay = true };
        SslStream stream = null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : 30));
            if (!IPAddress.TryParse(ip, out var address))
            {
                throw new IOException($"bad address '{ip}'");
            }

            client.ConnectAsync(address, port, timeout.Token).AsTask().GetAwaiter().GetResult();
            stream = new SslStream(client.GetStream(), false);
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = target,
                ClientCertificates = new X509CertificateCollection { clientCertificate },
                LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    (validation, validationMessage) = CheckServer(certificate as X509Certificate2, errors, caCertificate);
                    return validation == VpnErrorCode.None;
                }
            };
            stream.AuthenticateAsClientAsync(options, timeout.Token).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException or OperationCanceledException)
        {
            stream?.Dispose();
            client.Dispose();
            error = validation != VpnErrorCode.None
                ? new VpnDriverError(validation, validationMessage)
                : new VpnDriverError(VpnErrorCode.ConnectionFailed, e is OperationCanceledException ? "connection timed out" : e.Message);
            shim_log_device($"{name}: connection failed: {error.ToLogString()}");
            return 0;
        }

        var tunnel = new Tunnel { Name = name, Client = client, Stream = stream };
        uint handle;
        lock (Tunnels)
        {
            handle = ++_nextTunnel;
            Tunnels[handle] = tunnel;
        }

        shim_log_device($"{name}: tunnel {handle} open ({stream.SslProtocol}, {stream.NegotiatedCipherSuite})");
        error = new VpnDriverError(VpnErrorCode.None, null);
        return handle;
    }

    public static void shim_disconnect(uint tunnel)
    {
        Tunnel entry;
        lock (Tunnels)
        {
            if (!Tunnels.Remove(tunnel, out entry))
            {
                return;
            }
        }

        shim_log_device($"{entry.Name}: tunnel {tunnel} closed");
        entry.Stream.Dispose();
        entry.Client.Dispose();
    }

    /// <summary>
    /// Writes one packet (header included). Returns the number of bytes written, or -1 when the tunnel is gone.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] packet, int length, int flags)
    {
        var entry = Find(tunnel);
        if (entry == null || length < 0 || length > packet.Length)
        {
            return -1;
        }

        try
        {
            lock (entry.WriteLock)
            {
                entry.Stream.Write(packet, 0, length);
                entry.Stream.Flush();
            }

            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            shim_log_device($"{entry.Name}: write failed: {e.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Blocks until one whole packet arrived and copies it (header included) into buffer. Returns its length, or -1
    /// when the tunnel ended or is unknown. Only one reader per tunnel (the proxy engine's).
    /// </summary>
    public static int shim_read(uint tunnel, byte[] buffer, int maxLength)
    {
        var entry = Find(tunnel);
        if (entry == null)
        {
            return -1;
        }

        try
        {
            entry.Stream.ReadExactly(entry.Header, 0, PacketHeaderSize);
            var length = PacketHeaderSize + (entry.Header[2] << 8 | entry.Header[3]);
            if (length > maxLength || length > buffer.Length)
            {
                shim_log_device($"{entry.Name}: packet of {length} bytes too large");
                return -1;
            }

            Array.Copy(entry.Header, buffer, PacketHeaderSize);
            entry.Stream.ReadExactly(buffer, PacketHeaderSize, length - PacketHeaderSize);
            return length;
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException or InvalidOperationException)
        {
            shim_log_device($"{entry.Name}: tunnel {tunnel} ended: {e.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Inflates length bytes of input at offset (zlib format) into output. Returns the inflated length, or -1.
    /// </summary>
    public static int shim_unpack(byte compression, byte[] input, int offset, int length, byte[] output, int outputLength)
    {
        if (compression == Uncompressed)
        {
            if (length > outputLength)
            {
                return -1;
            }

            Array.Copy(input, offset, output, 0, length);
            return length;
        }

        if (compression != ZlibCompression)
        {
            return -1;
        }

        try
        {
            using var zlib = new ZLibStream(new MemoryStream(input, offset, length), CompressionMode.Decompress);
            var total = 0;
            int read;
            while ((read = zlib.Read(output, total, outputLength - total)) > 0)
            {
                total += read;
                if (total == outputLength && zlib.ReadByte() != -1)
                {
                    return -1;
                }
            }

            return total;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Deflates length bytes of input (zlib format) into output at outputOffset. Returns the packed length, or 0 when
    /// it would not fit in maxLength bytes (the caller then sends uncompressed).
    /// </summary>
    public static int shim_pack(byte compression, byte[] input, int length, byte[] output, int outputOffset, int maxLength)
    {
        if (compression != ZlibCompression)
        {
            return 0;
        }

        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(input, 0, length);
        }

        if (packed.Length > maxLength || outputOffset + packed.Length > output.Length)
        {
            return 0;
        }

        packed.Position = 0;
        packed.ReadExactly(output, outputOffset, (int)packed.Length);
        return (int)packed.Length;
    }

    private static Tunnel Find(uint tunnel)
    {
        lock (Tunnels)
        {
            return Tunnels.GetValueOrDefault(tunnel);
        }
    }

    private static X509Certificate2 LoadCertificate(string certificate)
    {
        if (certificate.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            return X509Certificate2.CreateFromPem(certificate);
        }

        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
    }

    /// <summary>
    /// The server must chain to the CA alone (no system roots) and, when a name was given, carry it.
    /// </summary>
    private static (VpnErrorCode, string) CheckServer(X509Certificate2 certificate, SslPolicyErrors errors, X509Certificate2 ca)
    {
        if (certificate == null)
        {
            return (VpnErrorCode.BadServerCertificate, "no server certificate");
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!chain.Build(certificate))
        {
            var status = string.Join(", ", Array.ConvertAll(chain.ChainStatus, s => s.Status.ToString()));
            return (VpnErrorCode.BadServerCertificate, $"server certificate '{certificate.Subject}' not trusted by the CA: {status}");
        }

        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            return (VpnErrorCode.ServerNameError, $"server certificate '{certificate.Subject}' does not match the gateway name");
        }

        return (VpnErrorCode.None, null);
    }
}
