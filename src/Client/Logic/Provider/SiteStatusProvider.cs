using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The site state a session shares with its controller and gateway logic: whether it is suspended.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider
{
    public bool Suspended { get; set; }
}
