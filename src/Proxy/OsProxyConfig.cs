using System.IO;
using System.Net.Http;
using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The operating system's proxy settings: the proxy auto-config (PAC) URL and the manual proxies.
/// </summary>
public class OsProxyConfig
{
    private static readonly HttpClient PacClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    public string AutoConfigUrl { get; set; } = "";

    public bool IsAutoConfigUrlEnabled { get; set; }

    public OsProxyServer HttpProxy { get; init; } = new();

    public int TotalProxies { get; init; }

    /// <summary>
    /// Hosts that bypass the proxies, separated by ';' ("&lt;local&gt;" for plain host names).
    /// </summary>
    public string ProxyOverride { get; init; } = "";

    /// <summary>
    /// The PAC script behind AutoConfigUrl (http(s) or file URL), or "" when none is enabled or it cannot be read.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            var url = new Uri(AutoConfigUrl);
            return url.IsFile
                ? File.ReadAllText(url.LocalPath)
                : PacClient.GetStringAsync(url).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is UriFormatException or IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            Log.Warn($"Could not read the PAC script at '{AutoConfigUrl}': {e.Message}");
            return "";
        }
    }

    public override string ToString() =>
        $"PAC URL '{AutoConfigUrl}' ({(IsAutoConfigUrlEnabled ? "enabled" : "disabled")}), HTTP proxy " +
        $"{(HttpProxy.IsEnabled ? $"{HttpProxy.Server}:{HttpProxy.Port}" : "off")}, override '{ProxyOverride}'";
}
