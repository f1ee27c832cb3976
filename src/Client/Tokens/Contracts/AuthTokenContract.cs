/*
 * Carries the claims token and the untrusted device token as strings.
 */
namespace Shared.Client.Tokens.Contracts;

public class AuthTokenContract
{
    public string ClaimsToken { get; set; }

    public string UntrustedClaimsToken { get; set; }
}
