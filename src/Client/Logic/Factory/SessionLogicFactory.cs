using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the session of a profile with its own tokens, certificates, controller API and action
/// center.
/// </summary>
public class SessionLogicFactory(
    AppSettings appSettings,
    ISecureStorage secureStorage,
    ISystemInformationProvider systemInformationProvider,
    Func<bool> shouldAutoLogin)
{
    public RememberedCredentials RememberedCredentials { get; } = new(secureStorage, () => appSettings.CryptoKey);

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var controllerApi = new ControllerApi(secureStorage, tokenProvider, certificateProvider, systemInformationProvider.DeviceInfo);
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);

        // Part 4: the sites hook (ISessionSites: deployment and gateway logic) is passed here.
        ISessionLogic sessionLogic = new SessionLogic(profile, appSettings, secureStorage, controllerApi, controllerLoginApi,
            tokenProvider, certificateProvider, new ActionCenter(), new SiteStatusProvider(), RememberedCredentials,
            shouldAutoLogin);
        return Task.FromResult(sessionLogic);
    }
}
