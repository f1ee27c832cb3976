// Stand-in servers: the gateway section; the sites' gateway host is 127.0.0.1:<Port>.
namespace Servers.Settings;

public class GatewaySettings
{
    public int Port { get; set; } = 8444;
}
