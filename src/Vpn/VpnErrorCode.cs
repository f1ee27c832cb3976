namespace Shared.Vpn;

public enum VpnErrorCode
{
    None,
    BadClientCertificate,
    BadServerCertificate,
    BadCACertificate,
    ServerNameError,
    CrlMissing,
    CrlCertRevoked
}
