namespace Shared.Client.DeviceClaims;

/// <summary>
/// Operating system details reported in device claims and logs.
/// </summary>
public class Os(string name, string family, string version, string type, string architecture, string machineName)
{
    public string Name { get; } = name;

    public string Family { get; } = family;

    public string Version { get; } = version;

    public string Type { get; } = type;

    public string Architecture { get; } = architecture;

    public string MachineName { get; } = machineName;
}
