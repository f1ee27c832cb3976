namespace Shared.Client.Logic.Provider;

public class SiteStatusProvider
{
    public bool Suspended { get; }
}
