/*
 * Pairs an application name with a version string. Current prefers the static VersionFetcher when
 * one is set, otherwise reads the entry assembly's full name and informational version, and uses
 * fixed defaults when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    public ApplicationVersion(string name, string version)
    {
        Name = name;
        Version = version;
    }
    public string Name { get; private set; }
    public string Version { get; private set; }

    /// <summary>
    /// Static and shared, so setting it changes what every later Current call returns.
    /// </summary>
    public static IAppVersionFetcher VersionFetcher {get;set;}

    public override string ToString()
    {
        return Name + " " + Version;
    }

    public static ApplicationVersion Current()
    {
        if (VersionFetcher != null)
        {
            return VersionFetcher.Version();
        }

        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null) return new ApplicationVersion("Evsatix SDP Service", "0.0.0" );

        // Version is null when the assembly lacks the informational version attribute.
        return new ApplicationVersion(assembly.FullName, assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
    }
}
