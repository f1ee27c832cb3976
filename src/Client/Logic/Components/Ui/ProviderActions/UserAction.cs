using System.Text;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A message-like action the UI answers by Id. Actions sharing a GroupId belong to one request (for
/// example the remedies of one gateway); a dismissible action may be closed without an answer.
/// </summary>
public abstract class UserAction(string id, string message, string details, string groupId = null, bool dismissible = true)
    : IUserAction
{
    public string Id { get; } = id;

    public string Message { get; } = message;

    public string Details { get; } = details;

    public string GroupId { get; } = groupId;

    public bool Dismissible { get; } = dismissible;

    public ErrorMessage ErrorMessage { get; set; }

    public abstract string Type { get; }

    /// <summary>
    /// Set while the UI shows the action (activateUserAction).
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Raised by Submit: the UI answered (the answer is in the action's fields).
    /// </summary>
    public event Action OnUserInput;

    public void Submit() => OnUserInput?.Invoke();

    /// <summary>
    /// Base64url (RFC 4648 section 5) of the UTF-8 bytes, without padding, so the value is safe in an id.
    /// </summary>
    public static string Base64UrlEncode(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
