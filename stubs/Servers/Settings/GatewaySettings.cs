// Stand-in servers: the gateway section; the sites' gateway host is 127.0.0.1:<Port>.
namespace Servers.Settings;

public class GatewaySettings
{
    public int Port { get; set; } = 8444;

    /// <summary>
    /// After each accepted login, ask the client to upload its logs to the controller.
    /// </summary>
    public bool AskForLogs { get; set; }
}
