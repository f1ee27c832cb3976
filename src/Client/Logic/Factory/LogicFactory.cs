/*
 * Builds and wires the client's shared objects over one data folder, then hands out business-logic
 * instances that share them. The constructor creates the components in a fixed order: settings and
 * secure storage first, then profiles and the session collection, then the status provider, and
 * last the session factory and session collection logic. Several links are set through events and
 * lambdas so that objects built later can still be reached. For the web client, every change to
 * secure storage, settings or profiles pushes an exported storage blob to the UI through the
 * status provider.
 */
using System.IO;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.IdentityProviders;
using Shared.Proxy;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates and connects the long-lived objects of the client over one data folder (settings,
/// secure storage, profiles, sessions, status provider) and the business logic that runs them.
/// </summary>
public class LogicFactory
{
    public LogicFactory(string dataFolder, ClientType clientType, string cryptoKey = null, bool isService = false)
    {
        DataFolder = dataFolder;
        // Creates the folder if it does not exist, before any component reads or writes files in
        // it; an existing folder is left as it is.
        Directory.CreateDirectory(dataFolder);
        var settingsManager = new SettingsManager(dataFolder, isService);
        SettingsManager = settingsManager;
        // Only the web client names profiles.json and settings.json to secure storage; the desktop
        // client passes an empty list.
        var secureStorage = new SecureStorage(dataFolder, clientType == ClientType.Web ? ["profiles.json", "settings.json"] : []);
        SecureStorage = secureStorage;
        // Reloading secure storage also reloads the settings manager.
        secureStorage.OnReload += settingsManager.Reload;
        SystemInformationProvider = clientType == ClientType.Web
            ? new WebSystemInformationProvider(Path.Combine(dataFolder, "logs"))
            : new DesktopSystemInformationProvider(dataFolder);
        OsInformation = SystemInformationProvider.OsInformation;

        var setup = new Setup(Path.Combine(dataFolder, "profiles.json"));
        // The boolean options are copied from the settings manager once, here; a later settings
        // change does not update these copies through this code. LastProfileSwitch starts as Done
        // with the current time.
        AppSettings = new AppSettings(setup)
        {
            ClientType = clientType,
            AutoStart = SettingsManager.AutoStart,
            AutoSaml = SettingsManager.AutoSaml,
            KeepCredentials = SettingsManager.KeepCredentials,
            PinCaching = SettingsManager.PinCaching,
            NoIntroMessage = SettingsManager.NoIntroMessage,
            CryptoKey = cryptoKey,
            LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = DateTimeOffset.Now
            }
        };

        SessionCollection = new SessionCollection(setup, SettingsManager);
        SetupLogic = new SetupLogic(setup, SessionCollection);
        LogPackageHandler = new LogPackageHandler(Path.Combine(dataFolder, "logs"));
        // Built before SessionCollectionLogic exists; that property is filled in at the end of the
        // constructor, once the session factory is ready.
        StatusProvider = new StatusProvider(SetupLogic, LogPackageHandler, SettingsManager, SecureStorage,
            SystemInformationProvider, AppSettings, SessionCollection);
        if (clientType == ClientType.Web)
        {
            // The web UI keeps the secure storage, the profiles and the settings: it gets the blob after each change
            // and gives it back in ready.
            Action send = () => StatusProvider.SendStoredSettings(secureStorage.ExportToBlob());
            secureStorage.OnChanged += send;
            settingsManager.OnChanged += send;
            setup.OnSaved += send;
        }

        ClientIdleLogic = new ClientIdleLogic();
        VpnDriver = new ProxyVpnDriver(new NullProxyAutoConfig());
        // ShouldAutoLogin is passed as a lambda, so it is read from the status provider each time
        // a session asks, not fixed now.
        var sessionLogicFactory = new SessionLogicFactory(AppSettings, SecureStorage, SystemInformationProvider,
            () => StatusProvider.ShouldAutoLogin, VpnDriver, new VpnDriverCommunicationFactory(VpnDriver),
            new SiteStatusMonitor(VpnDriver), LogPackageHandler, SettingsManager, new ClientCertificateStore(Path.Combine(dataFolder, "certificates")));
        // Profile configurations from any session go to the status provider with the last argument
        // false.
        sessionLogicFactory.OnProfileConfiguration = (settings, collective) =>
            StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync(settings, collective, false);
        // Removing a profile also removes the credentials remembered for its ExtractedId.
        SetupLogic.OnProfileRemoved += profile => sessionLogicFactory.RememberedCredentials.Remove(profile.ExtractedId);
        SessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, SessionCollection, ClientIdleLogic);
        // This closes the loop between the two objects: the status provider needs the session
        // logic, and the session logic needs the status provider through the lambdas above.
        StatusProvider.SessionCollectionLogic = SessionCollectionLogic;
    }

    public string DataFolder { get; }

    public Os OsInformation { get; }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public ISystemInformationProvider SystemInformationProvider { get; }

    public AppSettings AppSettings { get; }

    public SessionCollection SessionCollection { get; }

    public SetupLogic SetupLogic { get; }

    public LogPackageHandler LogPackageHandler { get; }

    public StatusProvider StatusProvider { get; }

    public ClientIdleLogic ClientIdleLogic { get; }

    public SessionCollectionLogic SessionCollectionLogic { get; }

    public ProxyVpnDriver VpnDriver { get; }

    /// <summary>
    /// Each call makes a new BusinessLogic, but every instance shares the same setup, session,
    /// status and VPN driver objects held by this factory.
    /// </summary>
    public BusinessLogic CreateBusinessLogic(bool waitForReady) =>
        new(waitForReady, SetupLogic, SessionCollectionLogic, StatusProvider, VpnDriver);
}
