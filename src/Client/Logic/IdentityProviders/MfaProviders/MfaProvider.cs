namespace Shared.Client.Logic.IdentityProviders.MfaProviders;

/// <summary>
/// The MFA provider that the controller names for a login or a remedy.
/// </summary>
public class MfaProvider
{
}
