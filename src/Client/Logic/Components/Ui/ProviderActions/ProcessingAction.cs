using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class ProcessingAction
{
    public bool Processing { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    public ErrorMessage LogoutErrorMessage { get; set; }

    public event Action OnUserInput;

    public event Action OnCancel;

    public void Submit() => throw new NotImplementedException();

    public void SubmitWithProcessing() => throw new NotImplementedException();

    public virtual void RemoveErrorMessage() => throw new NotImplementedException();
}
