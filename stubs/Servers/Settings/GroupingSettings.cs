// Stand-in controller: the optional profile grouping written in the profile URLs.
namespace Servers.Settings;

public class GroupingSettings
{
    public string Name { get; set; }

    public int Weight { get; set; }
}
