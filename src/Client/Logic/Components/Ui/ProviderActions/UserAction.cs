using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class UserAction : IUserAction
{
    public UserAction(string id, string message, string extra, string groupId = null, bool flag = true) { }

    public string Message { get; }

    public abstract string Type { get; }

    public static string Base64UrlEncode(string value) => throw new NotImplementedException();
}
