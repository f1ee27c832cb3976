using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The proof of the user's identity answering an enter-password remedy: a password, a signature of the certificate,
/// or the token of an external identity provider.
/// </summary>
public class EnterPasswordInfo(RemedyProperties remedyProperties, string password = null, SignedData signedData = null,
    string samlToken = null, string idToken = null)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string SamlToken { get; } = samlToken;

    public string IdToken { get; } = idToken;

    public SignedData SignedData { get; } = signedData;

    public string Password { get; } = password;

    public override string ToString() => $"Enter password for {RemedyProperties}";
}
