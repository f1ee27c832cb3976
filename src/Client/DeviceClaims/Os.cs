namespace Shared.Client.DeviceClaims;

public class Os
{
    public Os(string name, string family, string version, string type, string architecture, string machineName) { }

    public string Name { get; }

    public string Version { get; }
}
