/*
 * Adds to IUserAction the members a login action exposes: a separate logout error, an
 * Authenticating flag, submit and cancel calls, and their events.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction : IUserAction
{
    ErrorMessage LogoutErrorMessage { get; set; }

    bool GoToLogin { get; }

    bool Authenticating { get; set; }

    event Action OnUserInput;

    event Action OnCancel;

    void Submit();

    void SubmitWithProcessing();

    void Cancel();

    void RemoveErrorMessage();
}
