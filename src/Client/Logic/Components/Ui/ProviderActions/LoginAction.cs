/*
 * Base login action: PlapResponse and ServiceResponse answer it from the configuration manager,
 * and SubmitWithLinks submits it through the inherited processing path.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }
    /// <summary>
    /// Authenticating is another name for the inherited Processing flag.
    /// </summary>
    public bool Authenticating { get => Processing; set => Processing = value; }

    public void SubmitWithLinks(bool goToLogin = false)
    {
        // GoToLogin is set before submitting so it is already in place when the submission runs;
        // this is its only setter.
        GoToLogin = goToLogin;
        SubmitWithProcessing();
    }

    public void PlapResponse(IConfiguratorManager configurationManager)
    {
        ServiceResponse(configurationManager);
    }

    /// <summary>
    /// Subclasses that do not override this throw ProviderNotSupportedException.
    /// </summary>
    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
