/*
 * Runs the client as a system service. The constructor builds a ServiceUiHandler and a
 * ServiceListener whose headless connections parse configuration through a ConfigureParser with
 * the app's Setup. StartService starts the listener before the business logic and can block until
 * the logic task ends. Dispose tears things down in a fixed order: UI handler, logic shutdown,
 * waiting for the logic task, listener, then base.
 */
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Components.Ui;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;
using System;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Debug;

namespace Shared.Client.App;

[PublicAPI]
public class ServiceApp : ApplicationContext,
    ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(
        StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory,
        string? workingDirectory = null)
        : base(logicFactory, waitForReady: false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup),
                _serviceUiHandler),
            workingDirectory);
    }

    public override void Dispose()
    {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        // The logic is shut down and its task awaited before the listener is disposed, so the
        // listener outlives the running logic.
        WaitForBusinessLogicThread();
        _serviceListener.Dispose();
        base.Dispose();
    }

    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();
        await StartBusinessLogic();

        // If blocking is false, the returned task completes once the logic is launched; if true,
        // the calling thread stays here until the logic task ends.
        if (blocking)
        {
            WaitForBusinessLogicThread();
        }
    }
}
