// Stand-in servers: the gateway section; the sites' gateway host is 127.0.0.1:<Port>.
using System.Text.Json.Nodes;

namespace Servers.Settings;

public class GatewaySettings
{
    public int Port { get; set; } = 8444;

    /// <summary>
    /// After each accepted login, ask the client to upload its logs to the controller.
    /// </summary>
    public bool AskForLogs { get; set; }

    /// <summary>
    /// By site name: the remedy a login must have answered, as sent to the client ("type": OtpAuthentication,
    /// PasswordAuthentication (the controller's claims token then holds "claimSuffix") or Reason (the client sends the
    /// reason); "message", "claimSuffix").
    /// </summary>
    public Dictionary<string, JsonObject> Remedies { get; set; } = new();
}
