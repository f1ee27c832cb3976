namespace Shared.Proxy;

/// <summary>
/// One proxy server of the operating system's settings.
/// </summary>
public class OsProxyServer
{
    public bool IsEnabled { get; init; }

    public string Server { get; init; } = "";

    public int Port { get; init; }
}
