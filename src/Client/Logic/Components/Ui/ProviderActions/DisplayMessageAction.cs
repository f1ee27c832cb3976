/*
 * A user action that carries only an id, a message and a group id, and prints as its message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction : UserAction
{
    public DisplayMessageAction(string id, string message, string groupId) : base(id, message, null, groupId, false)
    {
    }

    public override string ToString()
    {
        return "Message: " + Message;
    }

    public override string Type => "displayMessage";
}
