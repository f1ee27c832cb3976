using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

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
    string ProfileId,
    ISecureStorage SecureStorage,
    ProviderHandlerFactory ProviderHandlerFactory,
    ClientCertificateStore ClientCertificateStore);
