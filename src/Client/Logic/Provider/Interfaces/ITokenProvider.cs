using Shared.Base.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the session's claims token, authentication data and entitlement tokens, and their validity.
/// </summary>
public interface ITokenProvider
{
    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    /// <summary>
    /// Setting a token raises OnClaimsTokenUpdated.
    /// </summary>
    ClaimsToken ClaimsToken { get; set; }

    AuthenticationData AuthenticationData { get; }

    /// <summary>
    /// Setting it raises OnEntitlementTokensUpdated (not for null).
    /// </summary>
    AuthorizationData AuthorizationData { get; set; }

    event Action<AuthenticationData> OnClaimsTokenUpdated;

    event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    /// <summary>
    /// Keeps a new authentication (its claims token included) and raises OnClaimsTokenUpdated.
    /// </summary>
    void UpdateAuthenticationData(AuthenticationData authenticationData);

    /// <summary>
    /// Recomputes both validities from the token expiry times.
    /// </summary>
    void UpdateValidity(Time currentTime);

    /// <summary>
    /// Asks for a refresh of the claims token when tokenId is the current one (or null); true if so.
    /// </summary>
    bool RefreshClaimsToken(string tokenId);

    /// <summary>
    /// Asks for a new claims token or new entitlement tokens, whichever tokenId names; true when it is the claims token.
    /// </summary>
    bool UpdateTokenId(string tokenId);

    EntitlementToken GetEntitlementToken(string siteId);
}
