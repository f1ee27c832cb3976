// Stand-in for the native local proxy engine (the sdp proxy library the client P/Invokes). It keeps the gateways,
// routes, excluded routes and DNS settings in tables, runs one reader per tunnel that hands control packets (type 250)
// to the control callback and calls the close callback when the tunnel ends, and builds a PAC script from its tables
// that it serves over HTTP on the PAC port and reports through the PAC callback. It forwards no traffic.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, IntPtr buffer, int length, IntPtr param);

    public delegate void VpnCloseCallback(long id, IntPtr param);

    public delegate void ProxyLogCallback(string message, int level);

    public delegate void ProxyErrorCallback(string message, IntPtr param);

    public delegate void ProxyPacCallback(string pacUrl);

    private const byte VpnTypeCtrl = 250;
    private const int MaxPacketSize = 4 + 65535;

    /// <summary>
    /// A registered gateway (one site's tunnel).
    /// </summary>
    public sealed record GatewayEntry(long Id, string Name, string Ip4, string Ip6, uint Tunnel);

    /// <summary>
    /// A route through a gateway: address and prefix length as the client gave them.
    /// </summary>
    public sealed record RouteEntry(string Address, string Prefix, long GatewayId);

    /// <summary>
    /// A copy of one proxy's tables.
    /// </summary>
    public sealed record ProxyTables(
        List<GatewayEntry> Gateways,
        List<RouteEntry> Routes,
        List<RouteEntry> ExcludedRoutes,
        List<string> DnsServers,
        List<string> DnsSearchDomains,
        string DnsRewriterServers,
        string DnsRewriterSearchDomains,
        string PacUrl,
        string PacScript);

    private sealed class Proxy
    {
        public readonly object Lock = new();
        public readonly ManualResetEventSlim Stopped = new(false);
        public string ListenHost = "localhost";
        public string PacListenHost = "localhost";
        public ushort ListenPort = 3128;
        public sbyte ListenPortCount = 1;
        public ushort PacPort = 3198;
        public sbyte PacPortCount = 1;
        public ProxyLogCallback LogCallback;
        public int MinLevel = (int)LogLevel.Info;
        public ProxyErrorCallback ErrorCallback;
        public IntPtr ErrorParam;
        public ProxyPacCallback PacCallback;
        public string CurrentPacScript = "";
        public string DefaultProxy = "";
        public readonly List<string> NoProxyPatterns = new();
        public readonly Dictionary<long, GatewayEntry> Gateways = new();
        public readonly List<RouteEntry> Routes = new();
        public readonly List<RouteEntry> ExcludedRoutes = new();
        public readonly List<string> DnsServers = new();
        public readonly List<string> DnsSearchDomains = new();
        public string DnsRewriterServers = "";
        public string DnsRewriterSearchDomains = "";
        public long NextGatewayId;
        public TcpListener PacListener;
        public int PacListenPort;
        public int PacVersion;
        public string PacScript = "";
        public string PacUrl = "";
    }

    private static readonly Dictionary<IntPtr, Proxy> Proxies = new();
    private static long _nextHandle;

    public static IntPtr sdp_proxy_new()
    {
        lock (Proxies)
        {
            var handle = (IntPtr)(++_nextHandle);
            Proxies[handle] = new Proxy();
            return handle;
        }
    }

    /// <summary>
    /// Runs until <see cref="sdp_proxy_stop"/>; the PAC script is served while gateways are deployed (UpdatePac).
    /// Returns 0, or -1 for an unknown proxy.
    /// </summary>
    public static int sdp_proxy_run(IntPtr proxy)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return -1;
        }

        p.Stopped.Wait();
        lock (p.Lock)
        {
            p.PacListener?.Stop();
            p.PacListener = null;
        }
        return 0;
    }

    /// <summary>
    /// Opens the first free port of the PAC range; without one the proxy keeps running without a PAC script.
    /// </summary>
    private static void OpenPacListener(Proxy p)
    {
        var address = ResolveListenAddress(p.PacListenHost);
        for (var i = 0; i < Math.Max((int)p.PacPortCount, 1) && p.PacListener == null; i++)
        {
            var candidate = new TcpListener(address, p.PacPort + i);
            try
            {
                candidate.Start();
                p.PacListener = candidate;
            }
            catch (SocketException)
            {
                candidate.Dispose();
            }
        }

        if (p.PacListener == null)
        {
            ReportError(p, $"No free PAC port in {p.PacPort}..{p.PacPort + p.PacPortCount - 1}; no PAC script served");
            return;
        }

        p.PacListenPort = ((IPEndPoint)p.PacListener.LocalEndpoint).Port;
        var listener = p.PacListener;
        new Thread(() => ServePac(p, listener)) { IsBackground = true, Name = "sdp proxy PAC" }.Start();
        Write(p, LogLevel.Info, $"PAC script served on {p.PacListenHost}:{p.PacListenPort}");
    }

    public static void sdp_proxy_stop(IntPtr proxy)
    {
        Get(proxy)?.Stopped.Set();
    }

    public static void sdp_proxy_free(IntPtr proxy)
    {
        Proxy p;
        lock (Proxies)
        {
            if (!Proxies.Remove(proxy, out p))
            {
                return;
            }
        }

        p.Stopped.Set();
        lock (p.Lock)
        {
            p.Gateways.Clear();
        }
    }

    /// <summary>
    /// Drops every gateway (closing its tunnel), route and DNS setting; the PAC settings stay.
    /// </summary>
    public static void sdp_proxy_reset(IntPtr proxy)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return;
        }

        List<GatewayEntry> gateways;
        lock (p.Lock)
        {
            gateways = p.Gateways.Values.ToList();
            p.Gateways.Clear();
            p.Routes.Clear();
            p.ExcludedRoutes.Clear();
            p.DnsServers.Clear();
            p.DnsSearchDomains.Clear();
            p.DnsRewriterServers = "";
            p.DnsRewriterSearchDomains = "";
        }

        foreach (var gateway in gateways)
        {
            SslWrapper.shim_disconnect(gateway.Tunnel);
        }

        Write(p, LogLevel.Info, "Reset: all gateways, routes and DNS settings dropped");
        UpdatePac(p);
    }

    public static void sdp_proxy_set_listen_host(IntPtr proxy, string host) => Set(proxy, p => p.ListenHost = host);

    public static void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host) => Set(proxy, p => p.PacListenHost = host);

    public static void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte count) => Set(proxy, p =>
    {
        p.ListenPort = port;
        p.ListenPortCount = count;
    });

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte count) => Set(proxy, p =>
    {
        p.PacPort = port;
        p.PacPortCount = count;
    });

    public static void sdp_proxy_set_logcallback(IntPtr proxy, ProxyLogCallback callback, int level) => Set(proxy, p =>
    {
        p.LogCallback = callback;
        p.MinLevel = level;
    });

    public static void sdp_proxy_set_errorcallback(IntPtr proxy, ProxyErrorCallback callback, IntPtr param) => Set(proxy, p =>
    {
        p.ErrorCallback = callback;
        p.ErrorParam = param;
    });

    public static void sdp_proxy_set_paccallback(IntPtr proxy, ProxyPacCallback callback) => Set(proxy, p => p.PacCallback = callback);

    /// <summary>
    /// The user's own PAC script, consulted for everything the tunnels do not take.
    /// </summary>
    public static void sdp_proxy_set_current_pac_script(IntPtr proxy, string script)
    {
        Set(proxy, p => p.CurrentPacScript = script ?? "");
    }

    /// <summary>
    /// Replaces the user's PAC script (a policy enforced one) and rebuilds the served script.
    /// </summary>
    public static void sdp_proxy_update_current_pac_script(IntPtr proxy, string script)
    {
        Set(proxy, p => p.CurrentPacScript = script ?? "");
        Changed(proxy, "PAC script of the policy set");
    }

    public static void sdp_proxy_set_default_proxy(IntPtr proxy, string hostPort) => Set(proxy, p => p.DefaultProxy = hostPort ?? "");

    public static void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string pattern) => Set(proxy, p => p.NoProxyPatterns.Add(pattern));

    /// <summary>
    /// Registers a site's tunnel and starts its reader. Returns the gateway id (from 1), or -1 for an unknown proxy.
    /// </summary>
    public static long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return -1;
        }

        GatewayEntry gateway;
        lock (p.Lock)
        {
            gateway = new GatewayEntry(++p.NextGatewayId, name, ip4, ip6, tunnel);
            p.Gateways[gateway.Id] = gateway;
        }

        Write(p, LogLevel.Info, $"Gateway {gateway.Id} '{name}' added (tunnel {tunnel}, IPv4 '{ip4}', IPv6 '{ip6}')");
        var reader = new Thread(() => ReadTunnel(p, gateway, ctrlCallback, ctrlParam, closeCallback, closeParam))
        {
            IsBackground = true,
            Name = $"sdp proxy tunnel {tunnel}"
        };
        reader.Start();
        UpdatePac(p);
        return gateway.Id;
    }

    /// <summary>
    /// Unregisters a gateway and its routes. Its reader stops calling back; the tunnel stays the caller's to close.
    /// </summary>
    public static void sdp_proxy_del_gateway(IntPtr proxy, long gatewayId)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return;
        }

        lock (p.Lock)
        {
            if (!p.Gateways.Remove(gatewayId))
            {
                return;
            }

            p.Routes.RemoveAll(r => r.GatewayId == gatewayId);
            p.ExcludedRoutes.RemoveAll(r => r.GatewayId == gatewayId);
        }

        Changed(proxy, $"Gateway {gatewayId} removed");
    }

    public static void sdp_proxy_add_route(IntPtr proxy, string address, string prefix, long gatewayId) =>
        EditRoutes(proxy, p => p.Routes, new RouteEntry(address, prefix, gatewayId), add: true, "Route");

    public static void sdp_proxy_del_route(IntPtr proxy, string address, string prefix, long gatewayId) =>
        EditRoutes(proxy, p => p.Routes, new RouteEntry(address, prefix, gatewayId), add: false, "Route");

    public static void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefix, long gatewayId) =>
        EditRoutes(proxy, p => p.ExcludedRoutes, new RouteEntry(address, prefix, gatewayId), add: true, "Excluded route");

    public static void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefix, long gatewayId) =>
        EditRoutes(proxy, p => p.ExcludedRoutes, new RouteEntry(address, prefix, gatewayId), add: false, "Excluded route");

    public static void sdp_proxy_add_dns_server(IntPtr proxy, string server)
    {
        Set(proxy, p =>
        {
            if (!p.DnsServers.Contains(server))
            {
                p.DnsServers.Add(server);
            }
        });
        Changed(proxy, $"DNS server {server} added");
    }

    public static void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain)
    {
        Set(proxy, p =>
        {
            if (!p.DnsSearchDomains.Contains(domain))
            {
                p.DnsSearchDomains.Add(domain);
            }
        });
        Changed(proxy, $"DNS search domain {domain} added");
    }

    /// <summary>
    /// Records which DNS servers answer for which internal domains ('dns.server.IP.DOMAIN' entries).
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string dnsServers, string internalSearchDomains)
    {
        Set(proxy, p =>
        {
            p.DnsRewriterServers = dnsServers ?? "";
            p.DnsRewriterSearchDomains = internalSearchDomains ?? "";
        });
        Changed(proxy, $"DNS rewriter set up: servers '{dnsServers}', domains '{internalSearchDomains}'");
    }

    /// <summary>
    /// A copy of the proxy's tables (for logs and tests; the native engine has no such call).
    /// </summary>
    public static ProxyTables sdp_proxy_get_tables(IntPtr proxy)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return null;
        }

        lock (p.Lock)
        {
            return new ProxyTables(p.Gateways.Values.OrderBy(g => g.Id).ToList(), p.Routes.ToList(), p.ExcludedRoutes.ToList(),
                p.DnsServers.ToList(), p.DnsSearchDomains.ToList(), p.DnsRewriterServers, p.DnsRewriterSearchDomains, p.PacUrl,
                p.PacScript);
        }
    }

    private static Proxy Get(IntPtr proxy)
    {
        lock (Proxies)
        {
            return Proxies.GetValueOrDefault(proxy);
        }
    }

    private static void Set(IntPtr proxy, Action<Proxy> change)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return;
        }

        lock (p.Lock)
        {
            change(p);
        }
    }

    private static void Changed(IntPtr proxy, string what)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return;
        }

        Write(p, LogLevel.Info, what);
        UpdatePac(p);
    }

    private static void EditRoutes(IntPtr proxy, Func<Proxy, List<RouteEntry>> table, RouteEntry route, bool add, string kind)
    {
        var p = Get(proxy);
        if (p == null)
        {
            return;
        }

        lock (p.Lock)
        {
            var routes = table(p);
            if (add ? routes.Contains(route) || !p.Gateways.ContainsKey(route.GatewayId) : !routes.Remove(route))
            {
                return;
            }

            if (add)
            {
                routes.Add(route);
            }
        }

        Changed(proxy, $"{kind} {route.Address}/{route.Prefix} {(add ? "added through" : "removed from")} gateway {route.GatewayId}");
    }

    private static void ReadTunnel(Proxy p, GatewayEntry gateway, VpnCtrlCallback ctrlCallback, IntPtr ctrlParam, VpnCloseCallback closeCallback, IntPtr closeParam)
    {
        var buffer = new byte[MaxPacketSize];
        long dropped = 0;
        while (true)
        {
            var length = SslWrapper.shim_read(gateway.Tunnel, buffer, buffer.Length);
            if (length < 0)
            {
                break;
            }

            if (!IsRegistered(p, gateway))
            {
                return;
            }

            if (buffer[0] != VpnTypeCtrl)
            {
                // Data packets would be forwarded by the real engine; the stand-in only counts them.
                dropped++;
                continue;
            }

            var native = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(buffer, 0, native, length);
                ctrlCallback(gateway.Id, native, length, ctrlParam);
            }
            catch (Exception e)
            {
                Write(p, LogLevel.Error, $"Control packet handler of gateway {gateway.Id} failed: {e.Message}");
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        if (!IsRegistered(p, gateway))
        {
            return;
        }

        Write(p, LogLevel.Info, $"Tunnel of gateway {gateway.Id} '{gateway.Name}' ended ({dropped} data packets not forwarded)");
        closeCallback(gateway.Id, closeParam);
    }

    private static bool IsRegistered(Proxy p, GatewayEntry gateway)
    {
        lock (p.Lock)
        {
            return p.Gateways.TryGetValue(gateway.Id, out var current) && current == gateway;
        }
    }

    /// <summary>
    /// Rebuilds the PAC script; when it changed and the PAC port is open, it gets a new URL reported through the PAC
    /// callback (a new path, so readers of the URL see the change).
    /// </summary>
    private static void UpdatePac(Proxy p)
    {
        string url;
        ProxyPacCallback callback;
        lock (p.Lock)
        {
            if (p.Gateways.Count == 0)
            {
                // Nothing deployed: the PAC port is given back.
                p.PacListener?.Stop();
                p.PacListener = null;
                p.PacScript = null;
                return;
            }

            if (p.PacListener == null && !p.Stopped.IsSet)
            {
                OpenPacListener(p);
            }

            var script = BuildPacScript(p);
            if (p.PacListener == null || script == p.PacScript)
            {
                return;
            }

            p.PacScript = script;
            p.PacVersion++;
            p.PacUrl = $"http://{p.PacListenHost}:{p.PacListenPort}/sdp_proxy_pac_{p.PacListenPort}_{p.PacVersion}.pac";
            url = p.PacUrl;
            callback = p.PacCallback;
        }

        Write(p, LogLevel.Debug, $"PAC script now at {url}");
        callback?.Invoke(url);
    }

    private static string BuildPacScript(Proxy p)
    {
        var proxy = $"PROXY {p.ListenHost}:{p.ListenPort}";
        var s = new StringBuilder();
        s.AppendLine("// Built by the sdp proxy stand-in from its tables.");
        foreach (var gateway in p.Gateways.Values.OrderBy(g => g.Id))
        {
            s.AppendLine($"// gateway {gateway.Id}: {gateway.Name} (IPv4 '{gateway.Ip4}', IPv6 '{gateway.Ip6}')");
        }

        s.AppendLine($"// DNS servers: {string.Join(", ", p.DnsServers)}");
        s.AppendLine($"// DNS search domains: {string.Join(", ", p.DnsSearchDomains)}");
        if (p.DnsRewriterServers != "" || p.DnsRewriterSearchDomains != "")
        {
            s.AppendLine($"// DNS rewriter: {p.DnsRewriterServers} for {p.DnsRewriterSearchDomains}");
        }

        if (p.CurrentPacScript != "")
        {
            s.AppendLine(p.CurrentPacScript.Replace("FindProxyForURL", "UserFindProxyForURL"));
        }

        s.AppendLine("function FindProxyForURL(url, host) {");
        foreach (var pattern in p.NoProxyPatterns)
        {
            s.AppendLine($"    if (shExpMatch(host, \"{Escape(pattern)}\")) return \"DIRECT\";");
        }

        if (p.Routes.Count > 0 || p.DnsSearchDomains.Count > 0)
        {
            s.AppendLine("    var ip = isResolvable(host) ? dnsResolve(host) : host;");
        }

        foreach (var route in p.ExcludedRoutes)
        {
            s.AppendLine($"    if ({Match(route)}) return \"DIRECT\";");
        }

        foreach (var domain in p.DnsSearchDomains)
        {
            s.AppendLine($"    if (dnsDomainIs(host, \".{Escape(domain.TrimStart('.'))}\")) return \"{proxy}\";");
        }

        foreach (var route in p.Routes)
        {
            s.AppendLine($"    if ({Match(route)}) return \"{proxy}\";");
        }

        if (p.CurrentPacScript != "")
        {
            s.AppendLine("    return UserFindProxyForURL(url, host);");
        }
        else
        {
            s.AppendLine(p.DefaultProxy != "" ? $"    return \"PROXY {Escape(p.DefaultProxy)}\";" : "    return \"DIRECT\";");
        }

        s.AppendLine("}");
        return s.ToString();
    }

    private static string Match(RouteEntry route)
    {
        if (route.Address.Contains(':'))
        {
            return $"isInNetEx(ip, \"{Escape(route.Address)}/{Escape(route.Prefix)}\")";
        }

        var prefix = int.TryParse(route.Prefix, out var bits) ? Math.Clamp(bits, 0, 32) : 32;
        var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
        var maskText = $"{mask >> 24}.{(mask >> 16) & 255}.{(mask >> 8) & 255}.{mask & 255}";
        return $"isInNet(ip, \"{Escape(route.Address)}\", \"{maskText}\")";
    }

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static void ServePac(Proxy p, TcpListener listener)
    {
        while (!p.Stopped.IsSet)
        {
            TcpClient client;
            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => AnswerPac(p, client));
        }
    }

    private static void AnswerPac(Proxy p, TcpClient client)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 5000;
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var requestLine = reader.ReadLine() ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }

                var parts = requestLine.Split(' ');
                string script;
                lock (p.Lock)
                {
                    script = p.PacScript;
                }

                var found = parts.Length >= 2 && parts[0] == "GET" && parts[1].StartsWith("/sdp_proxy_pac_", StringComparison.Ordinal);
                var body = Encoding.UTF8.GetBytes(found ? script : "not found\n");
                var head = found
                    ? "HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n"
                    : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n";
                var header = Encoding.ASCII.GetBytes($"{head}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                stream.Write(header);
                stream.Write(body);
                Write(p, LogLevel.Debug, $"PAC request '{requestLine}' answered {(found ? 200 : 404)}");
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                Write(p, LogLevel.Debug, $"PAC request failed: {e.Message}");
            }
        }
    }

    private static IPAddress ResolveListenAddress(string host)
    {
        if (IPAddress.TryParse(host, out var address))
        {
            return address;
        }

        return host is null or "" or "localhost" ? IPAddress.Loopback : Dns.GetHostAddresses(host).First();
    }

    private static void Write(Proxy p, LogLevel level, string message)
    {
        var callback = p.LogCallback;
        if (callback != null && (int)level >= p.MinLevel)
        {
            callback(message, (int)level);
        }
    }

    private static void ReportError(Proxy p, string message)
    {
        Write(p, LogLevel.Error, message);
        p.ErrorCallback?.Invoke(message, p.ErrorParam);
    }
}
