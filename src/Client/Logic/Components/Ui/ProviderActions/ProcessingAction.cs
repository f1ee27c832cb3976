using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action the UI fills in and submits. Submit raises OnUserInput for the handler that owns it,
/// Cancel raises OnCancel. Id and Type default to the class name without "Action", camel-cased
/// (CredentialsLoginAction: "credentialsLogin"); one such action is pending per kind.
/// </summary>
public abstract class ProcessingAction
{
    public virtual string Id => Type;

    public virtual string Type
    {
        get
        {
            var name = GetType().Name;
            if (name.EndsWith("Action"))
            {
                name = name[..^"Action".Length];
            }

            return char.ToLowerInvariant(name[0]) + name[1..];
        }
    }

    public bool Processing { get; set; }

    public ErrorMessage ErrorMessage { get; set; }

    public ErrorMessage LogoutErrorMessage { get; set; }

    public event Action OnUserInput;

    public event Action OnCancel;

    public void Submit()
    {
        OnUserInput?.Invoke();
    }

    public void SubmitWithProcessing()
    {
        Processing = true;
        Submit();
    }

    public void Cancel()
    {
        OnCancel?.Invoke();
    }

    public virtual void RemoveErrorMessage()
    {
        ErrorMessage = null;
        LogoutErrorMessage = null;
    }
}
