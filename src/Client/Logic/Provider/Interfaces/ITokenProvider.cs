using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ITokenProvider
{
    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    ClaimsToken ClaimsToken { get; set; }

    AuthorizationData AuthorizationData { get; set; }

    event Action<AuthenticationData> OnClaimsTokenUpdated;

    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    bool RefreshClaimsToken(string tokenId);

    bool UpdateTokenId(string tokenId);

    EntitlementToken GetEntitlementToken(string siteId);
}
