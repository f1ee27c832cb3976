/*
 * Builds a new session object graph for one profile. Each CreateAsync call makes its own token
 * provider, certificate provider, controller APIs, action center, site and network logic. Only the
 * constructor arguments and RememberedCredentials are shared between sessions. Circular needs,
 * such as device claims that must download scripts through the controller API built after them,
 * are met by setting delegates and event handlers once both objects exist. Token events carry the
 * data onward: claims tokens start device-claim collection, and entitlement tokens forward the
 * profile settings through OnProfileConfiguration.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Types;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the session of a profile with its own tokens, certificates, controller API and action
/// center.
/// </summary>
public class SessionLogicFactory(
    AppSettings appSettings,
    ISecureStorage secureStorage,
    ISystemInformationProvider systemInformationProvider,
    Func<bool> shouldAutoLogin,
    IVpnDriver vpnDriver,
    ITextMessageCommunicationFactory vpnCommunicationFactory,
    SiteStatusMonitor siteStatusMonitor,
    LogPackageHandler logPackageHandler,
    ISettingsManager settingsManager,
    Shared.Client.Logic.IdentityProviders.ClientCertificateStore clientCertificateStore = null)
{
    /// <summary>
    /// There is one instance per factory, so it is shared by every session the factory creates. The
    /// crypto key is read from AppSettings each time it is needed, not copied here.
    /// </summary>
    public RememberedCredentials RememberedCredentials { get; } = new(secureStorage, () => appSettings.CryptoKey);

    /// <summary>
    /// Takes the profile configuration a controller sends with the entitlements.
    /// </summary>
    public Func<ProfileSettingsContract, ConfiguringCollectiveIdentifier, Task> OnProfileConfiguration { get; set; }

    /// <summary>
    /// Does all its work synchronously and returns a completed task.
    /// </summary>
    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        var tokenProvider = new TokenProvider();
        var certificateProvider = new CertificateProvider(secureStorage, tokenProvider);
        var deviceInfo = systemInformationProvider.DeviceInfo;
        var deviceClaims = new DeviceClaimsTokenConsumer(systemInformationProvider, deviceInfo,
            new DeviceScriptHandler(settingsManager, [new ShellScriptExtensionHandler()]));
        var controllerApi = new ControllerApi(secureStorage, tokenProvider, certificateProvider, deviceInfo, deviceClaims);
        // Set after ControllerApi exists because the device claims consumer is built first. The
        // lambda reads the claims token at call time, so it uses the token current when scripts
        // are downloaded.
        deviceClaims.DownloadScripts = names => controllerApi.Fetcher.DownloadScripts(tokenProvider.ClaimsToken, names);
        // Each new claims token triggers a fresh collection of device claims with that
        // authentication.
        tokenProvider.OnClaimsTokenUpdated += authentication => deviceClaims.Collect(authentication);
        // The shared log package handler gets this session's token provider and an uploader that
        // uses this session's controller host and current claims token.
        logPackageHandler.SetUploader(tokenProvider, (path, id) =>
            controllerApi.Fetcher.UploadLogs(tokenProvider.ClaimsToken, path, id, controllerApi.ControllerUrl.Url.Host));
        var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, false);

        // When no one has set OnProfileConfiguration, a completed task is returned so the event
        // still gets a task. The collective is identified by the profile's controller host.
        tokenProvider.OnEntitlementTokensUpdated += data =>
            OnProfileConfiguration?.Invoke(data.ProfileSettings, new ConfiguringCollectiveIdentifier(profile.ControllerHost)) ?? Task.CompletedTask;
        var actionCenter = new ActionCenter();
        var userActionLifeCycleLogic = new UserActionLifeCycleLogic(actionCenter,
            new ProviderHandlerFactory(secureStorage, actionCenter.SendSamlLink, actionCenter.SendWeblink), controllerApi, tokenProvider,
            () => profile.IdentityProvider);
        var siteStatusProvider = new SiteStatusProvider();
        var gatewayLogicFactory = new GatewayLogicFactory(vpnCommunicationFactory, tokenProvider, deviceClaims,
            siteStatusProvider, userActionLifeCycleLogic, logPackageHandler);
        var sites = new SiteConnectionLogic(vpnDriver, siteStatusMonitor, tokenProvider, certificateProvider, gatewayLogicFactory,
            ClientAppSource.FromApplicationVersion());
        var deviceNetworkLogic = new DeviceNetworkLogic(tokenProvider, siteStatusProvider, systemInformationProvider);
        // Initialized before the session logic is constructed.
        deviceNetworkLogic.Initialize();

        ISessionLogic sessionLogic = new SessionLogic(profile, appSettings, secureStorage, controllerApi, controllerLoginApi,
            tokenProvider, certificateProvider, actionCenter, siteStatusProvider, RememberedCredentials,
            shouldAutoLogin, userActionLifeCycleLogic, sites, deviceNetworkLogic, clientCertificateStore);
        return Task.FromResult(sessionLogic);
    }
}
