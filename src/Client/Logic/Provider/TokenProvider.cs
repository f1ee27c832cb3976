/*
 * Holds one session's claims token with its authentication data, and its entitlement tokens, under
 * one lock, and turns their expiry times into the two validity values. Setting either token clears
 * the matching refresh request and recomputes its validity from the current UTC time. For a
 * non-null token it then raises the matching event outside the lock. UpdateValidity recomputes
 * both validities from a given time. RefreshClaimsToken and UpdateTokenId mark a token as asked
 * for again, which turns Valid into ExpiringSoon until a new token is set.
 */
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The tokens of one session. Validity follows the expiry: Expired once past it, ExpiringSoon in the last third of
/// the lifetime (at most the last 5 minutes) or when a gateway asked for a new token, Valid otherwise.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private static readonly TimeSpan MaxExpiringSoonWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards the two tokens, the two request flags and the validity values computed from them;
    /// both events are raised after it is released.
    /// </summary>
    private readonly object _lock = new();
    private ClaimsToken _claimsToken;
    private AuthorizationData _authorizationData;
    /// <summary>
    /// Set by RefreshClaimsToken and cleared only by SetClaimsToken; while set, every recompute
    /// turns a Valid claims token into ExpiringSoon.
    /// </summary>
    private bool _claimsTokenRefreshRequested;
    private bool _entitlementUpdateRequested;

    public TokenValidity ClaimsTokenValidity { get; set; } = TokenValidity.Expired;

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Expired;

    public AuthenticationData AuthenticationData { get; private set; }

    public event Action<AuthenticationData> OnClaimsTokenUpdated;

    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public ClaimsToken ClaimsToken
    {
        get => _claimsToken;
        // Setting null clears the authentication data as well. A non-null token is joined to the
        // current authentication data through WithClaimsToken, or, when there is none, wrapped in
        // new authentication data whose other fields are null or false.
        set => SetClaimsToken(value, value == null ? null : AuthenticationData?.WithClaimsToken(value) ?? NewAuthenticationData(value));
    }

    public AuthorizationData AuthorizationData
    {
        get => _authorizationData;
        set
        {
            lock (_lock)
            {
                _authorizationData = value;
                // A new set of tokens answers any earlier update request, so the flag is cleared
                // before the validity is recomputed.
                _entitlementUpdateRequested = false;
                EntitlementTokensValidity = ComputeEntitlementValidity(DateTimeOffset.UtcNow);
            }

            if (value == null)
            {
                return;
            }

            Log.Debug($"Entitlement tokens updated for {value.Tokens.Count} site(s).");
            // Every async handler is started, then the setter blocks the calling thread until all
            // their tasks finish; an exception from a handler reaches the caller after the tokens
            // are already stored.
            Delegate[] handlers = OnEntitlementTokensUpdated?.GetInvocationList() ?? [];
            Task.WhenAll(handlers.Cast<Func<AuthorizationData, Task>>().Select(handler => handler(value))).GetAwaiter().GetResult();
        }
    }

    public void UpdateAuthenticationData(AuthenticationData authenticationData)
    {
        SetClaimsToken(authenticationData?.ClaimsToken, authenticationData);
    }

    private static AuthenticationData NewAuthenticationData(ClaimsToken claimsToken)
    {
        return new AuthenticationData(claimsToken, null, null, null, null, null, false, false, null, null, false);
    }

    private void SetClaimsToken(ClaimsToken claimsToken, AuthenticationData authenticationData)
    {
        lock (_lock)
        {
            _claimsToken = claimsToken;
            AuthenticationData = authenticationData;
            _claimsTokenRefreshRequested = false;
            ClaimsTokenValidity = ComputeClaimsValidity(DateTimeOffset.UtcNow);
        }

        // A null token, from the setter or from UpdateAuthenticationData, raises no event;
        // listeners receive the whole authentication data.
        if (claimsToken != null)
        {
            Log.Debug($"Claims token [{claimsToken.Info.TokenId}] set, expires {claimsToken.Info.ExpirationTime:u}.");
            OnClaimsTokenUpdated?.Invoke(authenticationData);
        }
    }

    public void UpdateValidity(Time currentTime)
    {
        DateTimeOffset now = currentTime.ToDateTimeOffset();
        lock (_lock)
        {
            ClaimsTokenValidity = ComputeClaimsValidity(now);
            EntitlementTokensValidity = ComputeEntitlementValidity(now);
        }
    }

    private TokenValidity ComputeClaimsValidity(DateTimeOffset now)
    {
        if (_claimsToken == null)
        {
            return TokenValidity.Expired;
        }

        // A request only lowers Valid; ExpiringSoon and Expired stay as computed.
        TokenValidity validity = Compute(_claimsToken.Info.IssuedAt, _claimsToken.Info.Expires, now);
        return validity == TokenValidity.Valid && _claimsTokenRefreshRequested ? TokenValidity.ExpiringSoon : validity;
    }

    private TokenValidity ComputeEntitlementValidity(DateTimeOffset now)
    {
        if (_authorizationData == null)
        {
            return TokenValidity.Expired;
        }

        TokenValidity validity = TokenValidity.Valid;
        // The set takes its worst token's state: the first Expired token returns Expired at once,
        // and any ExpiringSoon token makes the set ExpiringSoon; an empty list counts as Valid.
        foreach (EntitlementToken token in _authorizationData.Tokens)
        {
            TokenValidity tokenValidity = Compute(token.TokenInfo.IssuedAt, token.TokenInfo.Expires, now);
            if (tokenValidity == TokenValidity.Expired)
            {
                return TokenValidity.Expired;
            }

            if (tokenValidity == TokenValidity.ExpiringSoon)
            {
                validity = TokenValidity.ExpiringSoon;
            }
        }

        return validity == TokenValidity.Valid && _entitlementUpdateRequested ? TokenValidity.ExpiringSoon : validity;
    }

    /// <summary>
    /// Validity of a token issued and expiring at the given Unix seconds.
    /// </summary>
    private static TokenValidity Compute(long issuedAt, long expires, DateTimeOffset now)
    {
        DateTimeOffset expiry = DateTimeOffset.FromUnixTimeSeconds(expires);
        if (now >= expiry)
        {
            return TokenValidity.Expired;
        }

        TimeSpan lifetime = expiry - DateTimeOffset.FromUnixTimeSeconds(issuedAt);
        // A 9-minute lifetime gives a 3-minute window, so the token turns ExpiringSoon 3 minutes
        // before expiry; a 1-hour lifetime would give 20 minutes, capped to 5. A zero or negative
        // lifetime falls back to 5 minutes.
        TimeSpan window = lifetime > TimeSpan.Zero && lifetime / 3 < MaxExpiringSoonWindow ? lifetime / 3 : MaxExpiringSoonWindow;
        return expiry - now <= window ? TokenValidity.ExpiringSoon : TokenValidity.Valid;
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        lock (_lock)
        {
            // A null tokenId means the current token, and any other id must match it, so a request
            // about a replaced token is ignored.
            if (_claimsToken == null || (tokenId != null && tokenId != _claimsToken.Info.TokenId))
            {
                Log.Debug($"No refresh for claims token [{tokenId}]: it is not the current one.");
                return false;
            }

            _claimsTokenRefreshRequested = true;
            // Lowers the stored validity at once instead of waiting for the next UpdateValidity.
            if (ClaimsTokenValidity == TokenValidity.Valid)
            {
                ClaimsTokenValidity = TokenValidity.ExpiringSoon;
            }

            return true;
        }
    }

    public bool UpdateTokenId(string tokenId)
    {
        if (_claimsToken != null && tokenId == _claimsToken.Info.TokenId)
        {
            return RefreshClaimsToken(tokenId);
        }

        lock (_lock)
        {
            // An id matching any entitlement token marks the whole set for update, and an unknown
            // id changes nothing; either way false tells the caller the id was not the claims
            // token.
            if (_authorizationData?.Tokens.Any(token => token.TokenInfo.TokenId == tokenId) == true)
            {
                _entitlementUpdateRequested = true;
                if (EntitlementTokensValidity == TokenValidity.Valid)
                {
                    EntitlementTokensValidity = TokenValidity.ExpiringSoon;
                }
            }
        }

        return false;
    }

    public EntitlementToken GetEntitlementToken(string siteId)
    {
        // Matches on the site's name, so the first token with that name wins; null when no tokens
        // are held or none matches.
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
    }
}
