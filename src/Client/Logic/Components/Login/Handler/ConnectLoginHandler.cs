using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// What every controller sign-in handler needs: the app settings, the login data of this attempt
/// and the controller login API it signs in through.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly ControllerLoginApi _controllerLoginApi;

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, LoginData loginData,
        ControllerLoginApi controllerLoginApi) : base(actionCenter)
    {
        AppSettings = appSettings;
        LoginData = loginData;
        _controllerLoginApi = controllerLoginApi;
    }

    public AppSettings AppSettings { get; }

    public LoginData LoginData { get; }

    /// <summary>
    /// The message shown when the controller refuses the sign-in (HTTP 401); the credentials handler names the password.
    /// </summary>
    protected virtual AuthenticationDisplayMessages AuthenticationDisplayMessages { get; } = new(DisplayMessages.LoginFailed);

    public ProviderNameObject FetchProviderDetails() => _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);

    public Task LoginAsync() => _controllerLoginApi.LoginAsync(LoginData, AuthenticationDisplayMessages);

    public IOtpSeed InitializeOnBoardingOtpSeed() => _controllerLoginApi.InitializeOnBoardingOtpSeed();

    /// <summary>
    /// The controller accepts the sign-in only with an on-boarding OTP: its message and seed are kept in the login
    /// data and this step ends in OnBoardingOtp.
    /// </summary>
    /// <exception cref="ErrorMessageException">The seed could not be fetched.</exception>
    protected void ContinueWithOnBoardingOtp(OnBoardingOtpException e)
    {
        LoginData.OnBoardingOtpMessage = e.OtpMessage;
        LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
        Finish(LoginState.OnBoardingOtp);
    }
}
