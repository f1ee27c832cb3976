using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one sign-in to a controller works with and collects (consumables for the user, on-boarding OTP state).
/// </summary>
public class LoginData
{
    public LoginData(IdentityProvider identityProvider, ControllerUrl controllerUrl)
    {
        IdentityProvider = identityProvider;
        ControllerUrl = controllerUrl;
    }

    public IdentityProvider IdentityProvider { get; }

    public ControllerUrl ControllerUrl { get; }

    public IOtpSeed OnBoardingOtpSeed { get; set; }

    public string OnBoardingOtpMessage { get; set; }

    public List<IConsumable> Consumables { get; } = new();

    public Toggle? ForceKeepMeSignedIn { get; set; }
}
