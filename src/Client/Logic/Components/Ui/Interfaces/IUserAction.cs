using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// An action that waits for the user's answer; ErrorMessage holds why the last answer failed.
/// </summary>
public interface IUserAction : IAction
{
    ErrorMessage ErrorMessage { get; set; }
}
