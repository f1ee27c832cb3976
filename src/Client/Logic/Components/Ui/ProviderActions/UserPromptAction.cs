using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A question the user answers with one value or by confirming: reason, renew credentials/certificate/external sign-in,
/// reconnect to the fallback profile, unsupported shortcut. Type is the UI's name of the question.
/// </summary>
public class UserPromptAction(string type, string id, string message, string groupId = null, bool dismissible = true)
    : UserAction(id, message, null, groupId, dismissible)
{
    public override string Type { get; } = type;

    [IgnoreDataMember]
    public string Answer { get; private set; }

    public void Submit(string answer)
    {
        Answer = answer;
        Submit();
    }
}
