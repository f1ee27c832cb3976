using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    public ConnectLoginHandler() : base(null) { }

    public AppSettings AppSettings { get; }

    public LoginData LoginData { get; }

    public ProviderNameObject FetchProviderDetails() => throw new NotImplementedException();

    public Task LoginAsync() => throw new NotImplementedException();

    public IOtpSeed InitializeOnBoardingOtpSeed() => throw new NotImplementedException();
}
