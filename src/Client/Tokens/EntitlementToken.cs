namespace Shared.Client.Tokens;

public class EntitlementToken
{
    public string Token { get; }

    public EntitlementTokenInfo TokenInfo { get; }

    public EntitlementSiteInfo SiteInfo { get; }
}
