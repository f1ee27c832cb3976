namespace Shared.Proxy;

/// <summary>
/// Reads and sets the operating system's proxy settings (the PAC URL the proxy device reports).
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig config);
}
