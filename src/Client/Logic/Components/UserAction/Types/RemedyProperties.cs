namespace Shared.Client.Logic.Components.UserAction.Types;

public class RemedyProperties
{
    public string LookupKey { get; }

    public string Message { get; }

    public string Name { get; }

    public string ClaimSuffix { get; }

    public Guid ProviderId { get; }
}
