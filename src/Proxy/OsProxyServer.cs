namespace Shared.Proxy;

public class OsProxyServer
{
    public bool IsEnabled { get; }

    public string Server { get; }

    public int Port { get; }
}
