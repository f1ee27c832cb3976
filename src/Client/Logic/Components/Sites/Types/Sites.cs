using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types;

public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; }
}
