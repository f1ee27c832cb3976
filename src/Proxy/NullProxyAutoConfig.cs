using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// Leaves the operating system's proxy settings alone: it starts with no proxy and only remembers (and logs) what it is
/// asked to set.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    private OsProxyConfig _config = new();

    public OsProxyConfig GetOsProxyConfig()
    {
        lock (this)
        {
            return new OsProxyConfig
            {
                AutoConfigUrl = _config.AutoConfigUrl ?? "",
                IsAutoConfigUrlEnabled = _config.IsAutoConfigUrlEnabled,
                HttpProxy = _config.HttpProxy,
                TotalProxies = _config.TotalProxies,
                ProxyOverride = _config.ProxyOverride
            };
        }
    }

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        Log.Info($"Proxy settings (not applied to the system): {config}");
        lock (this)
        {
            _config = config ?? new OsProxyConfig();
        }
    }
}
