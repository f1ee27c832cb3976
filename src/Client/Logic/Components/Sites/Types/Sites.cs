using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The tunnel status of every deployed site, by site name.
/// </summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; } = new();

    /// <summary>
    /// A copy to keep after the driver's event (the driver goes on changing its own instance).
    /// </summary>
    public Sites Copy()
    {
        var copy = new Sites();
        foreach (var (name, status) in Statuses.ToList())
        {
            copy.Statuses[name] = status.Copy();
        }

        return copy;
    }
}
