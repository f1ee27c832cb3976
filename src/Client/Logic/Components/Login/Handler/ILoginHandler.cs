using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// One sign-in step as the session drives it (implemented by LoginHandler&lt;T&gt;).
/// </summary>
public interface ILoginHandler : IDisposable
{
    Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin);

    Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);

    Task<LoginHandlerResult> ProcessAsync();
}
