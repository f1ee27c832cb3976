using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; }

    public string SamlToken { get; }

    public string IdToken { get; }

    public SignedData SignedData { get; }

    public string Password { get; }
}
