using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The client application a gateway talks to; sent with the control channel login.
/// </summary>
public class ClientAppSource(string name, string version)
{
    public string Name { get; } = name;

    public string Version { get; } = version;

    public static ClientAppSource FromApplicationVersion()
    {
        var version = ApplicationVersion.Current();
        return new ClientAppSource(version?.Name, version?.Version);
    }

    public override string ToString() => $"{Name} {Version}";
}
