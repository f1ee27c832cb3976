namespace Shared.Client.Tokens;

public class EntitlementToken
{
    public EntitlementTokenInfo TokenInfo { get; }

    public EntitlementSiteInfo SiteInfo { get; }
}
