namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Warns that the password expires soon (from the controller's password warning).
/// </summary>
public class PasswordExpirationAction(string message, DateTime? expires)
    : UserAction("password-expiration", message, expires?.ToString("O"), null, true)
{
    public DateTime? Expires { get; } = expires;

    public override string Type => "passwordExpiration";
}
