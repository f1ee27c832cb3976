using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

public class LoginData
{
    public IdentityProvider IdentityProvider { get; }

    public ControllerUrl ControllerUrl { get; }

    public IOtpSeed OnBoardingOtpSeed { get; set; }

    public string OnBoardingOtpMessage { get; set; }

    public List<IConsumable> Consumables { get; }

    public Toggle? ForceKeepMeSignedIn { get; set; }
}
