// Stand-in controller: the signed-in session a request's claims token belongs to.
using Servers.Settings;

namespace Servers;

public record SessionInfo(UserSettings User, IdentityProviderSettings Provider, string SessionId, string DistinguishedName, string UntrustedClaimsToken);
