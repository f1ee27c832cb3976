// Stand-in servers: the settings file of the stand-in program (controller and gateway).
using Shared.Utility.Json;

namespace Servers.Settings;

public class ServerSettings
{
    public ControllerSettings Controller { get; set; } = new();

    public GatewaySettings Gateway { get; set; } = new();

    public static ServerSettings Load(string path) => Serializer.ToObject<ServerSettings>(File.ReadAllText(path));
}
