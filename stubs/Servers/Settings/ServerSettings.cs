// Stand-in servers: the settings file of the stand-in program (controller now, gateway beside it later).
using Shared.Utility.Json;

namespace Servers.Settings;

public class ServerSettings
{
    public ControllerSettings Controller { get; set; } = new();

    public GatewaySettings Gateway { get; set; } = new();

    public static ServerSettings Load(string path) => Serializer.ToObject<ServerSettings>(File.ReadAllText(path));
}
