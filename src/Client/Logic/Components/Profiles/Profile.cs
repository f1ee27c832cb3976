using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

public class Profile
{
    public ProfileGrouping Grouping { get; }

    public string ExtractedId { get; }

    public string CaFingerprint { get; }

    public IdentityProvider IdentityProvider { get; }

    public string ToLogString() => throw new NotImplementedException();
}
