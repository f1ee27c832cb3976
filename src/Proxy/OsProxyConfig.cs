namespace Shared.Proxy;

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; }

    public bool IsAutoConfigUrlEnabled { get; set; }

    public OsProxyServer HttpProxy { get; }

    public int TotalProxies { get; }

    public string ProxyOverride { get; }

    public string GetProxyAutoConfigScript() => throw new NotImplementedException();
}
