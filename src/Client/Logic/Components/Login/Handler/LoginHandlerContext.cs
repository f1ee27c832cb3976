using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// What a session hands to the login handlers of one sign-in attempt.
/// </summary>
public record LoginHandlerContext(
    ActionCenter ActionCenter,
    AppSettings AppSettings,
    LoginData LoginData,
    ControllerLoginApi ControllerLoginApi,
    RememberedCredentials RememberedCredentials,
    string ProfileId);
