namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement token (one site): the raw JWT and its payload.
/// </summary>
public class EntitlementToken
{
    public EntitlementToken(string token, EntitlementTokenInfo tokenInfo, EntitlementSiteInfo siteInfo)
    {
        Token = token;
        TokenInfo = tokenInfo;
        SiteInfo = siteInfo;
    }

    public string Token { get; }

    public EntitlementTokenInfo TokenInfo { get; }

    public EntitlementSiteInfo SiteInfo { get; }
}
