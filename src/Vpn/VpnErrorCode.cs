namespace Shared.Vpn;

/// <summary>
/// Why a tunnel could not be opened. None must stay 0. The certificate and CRL errors end the
/// retries for a site; ConnectionFailed (gateway unreachable, handshake broken off, time-out) is retried.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate,
    BadServerCertificate,
    BadCACertificate,
    ServerNameError,
    CrlMissing,
    CrlCertRevoked,
    ConnectionFailed
}
