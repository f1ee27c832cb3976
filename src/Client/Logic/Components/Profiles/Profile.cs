using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;
using Shared.Utility.Url;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// One controller profile, parsed from a profile URL
/// <c>evsatix://&lt;controller host[:port]&gt;/&lt;base64url of JSON&gt;</c> whose JSON holds the
/// profile name, the SHA-256 fingerprint of the controller CA (hex), an optional next CA fingerprint,
/// the identity provider name and an optional grouping.
/// </summary>
public partial class Profile
{
    public const string Scheme = "evsatix";

    private Profile(string url, string controllerHost, ProfileUrlContract contract)
    {
        Url = url;
        ControllerHost = controllerHost;
        Name = contract.Name;
        CaFingerprint = contract.CaFingerprint.ToLowerInvariant();
        NextCaFingerprint = string.IsNullOrEmpty(contract.NextCaFingerprint) ? null : contract.NextCaFingerprint.ToLowerInvariant();
        IdentityProviderName = contract.IdentityProvider;
        Grouping = contract.Grouping is null ? null : new ProfileGrouping(contract.Grouping.Name, contract.Grouping.Weight);
        ExtractedId = $"{controllerHost}/{Name}";
    }

    /// <summary>
    /// The URL the profile was made from, kept to store the profile.
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Stable id: controller host[:port] (lower case) and profile name.
    /// </summary>
    public string ExtractedId { get; }

    public string Name { get; }

    /// <summary>
    /// Controller host with its port when the URL gives one.
    /// </summary>
    public string ControllerHost { get; }

    public string CaFingerprint { get; }

    public string NextCaFingerprint { get; }

    public string IdentityProviderName { get; }

    public ProfileGrouping Grouping { get; }

    /// <summary>
    /// Set once the controller has told which kind of provider IdentityProviderName is.
    /// </summary>
    public IdentityProvider IdentityProvider { get; set; }

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";

    public override string ToString() => ToLogString();

    public static Profile Parse(string url)
    {
        if (!TryParse(url, out var profile, out var error))
        {
            throw new FormatException(error);
        }

        return profile;
    }

    /// <summary>
    /// False with the reason when the URL is not a safe, complete profile URL.
    /// </summary>
    public static bool TryParse(string url, out Profile profile, out string error)
    {
        profile = null;
        if (!EvsatixUrlValidator.IsSafeUrl(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            error = "The address is not a valid profile URL.";
            return false;
        }

        if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(uri.Host))
        {
            error = $"A profile URL starts with '{Scheme}://' and the controller address.";
            return false;
        }

        var payload = uri.AbsolutePath.Trim('/');
        if (payload.Length == 0 || payload.Contains('/'))
        {
            error = "The profile URL carries no profile.";
            return false;
        }

        ProfileUrlContract contract;
        try
        {
            contract = Serializer.ToObject<ProfileUrlContract>(Encoding.UTF8.GetString(Base64UrlDecode(payload)));
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException)
        {
            error = "The profile in the URL cannot be read.";
            return false;
        }

        error = Validate(contract);
        if (error != null)
        {
            return false;
        }

        var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        profile = new Profile(url, host.ToLowerInvariant(), contract);
        return true;
    }

    private static string Validate(ProfileUrlContract contract)
    {
        if (contract is null || string.IsNullOrWhiteSpace(contract.Name))
        {
            return "The profile has no name.";
        }

        if (contract.CaFingerprint is null || !Sha256Hex().IsMatch(contract.CaFingerprint))
        {
            return "The profile has no valid CA fingerprint.";
        }

        if (!string.IsNullOrEmpty(contract.NextCaFingerprint) && !Sha256Hex().IsMatch(contract.NextCaFingerprint))
        {
            return "The profile's next CA fingerprint is not valid.";
        }

        if (string.IsNullOrWhiteSpace(contract.IdentityProvider))
        {
            return "The profile has no identity provider.";
        }

        if (contract.Grouping is not null && (string.IsNullOrWhiteSpace(contract.Grouping.Name) || contract.Grouping.Weight < 0))
        {
            return "The profile's grouping needs a name and a weight of 0 or more.";
        }

        return null;
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Hex();
}
