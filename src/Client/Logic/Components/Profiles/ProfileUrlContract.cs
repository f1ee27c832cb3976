namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The JSON object carried (base64url encoded) in the path of a profile URL.
/// </summary>
public class ProfileUrlContract
{
    public string Name { get; set; }

    public string CaFingerprint { get; set; }

    public string NextCaFingerprint { get; set; }

    public string IdentityProvider { get; set; }

    public ProfileGroupingContract Grouping { get; set; }
}
