/*
 * Ties the business logic run by ApplicationContext to a service listener that can be replaced,
 * made by the injected factory. RunUntilExit waits for the logic to be ready and starts it, then
 * creates and starts a listener, then blocks until the logic task ends. The listener's OnShutdown
 * event is wired to ShutdownBusinessLogic, so the listener can stop the logic.
 * RestartServiceListenerIfNeededAsync creates a listener when none exists and otherwise pings the
 * current one, replacing it after three failed pings. Before a listener is replaced or disposed,
 * the shutdown handler is detached, so a dropped listener can no longer stop the logic.
 */
using System;
using Shared.Client.Service;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App;

[PublicAPI]
public class App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) :
    ApplicationContext(logicFactory)
{
    private const bool _isDebug = false;
    public const bool DefaultQuitOnConnectionLost = true;
    private readonly IServiceListenerFactory _serviceListenerFactory = serviceListenerFactory;
    private IServiceListener? _serviceListener;

    public static void RegisterAppExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) =>
            {
                var e = (Exception)args.ExceptionObject;
                Log.Fatal(LogExtensions.CreateCallerLog("App", $"Unhandled exception '{e}"));
            };
    }

    /// <summary>
    /// Calls func and returns its result, with no other check in this body.
    /// </summary>
    public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
    {
        return func();
    }

    /// <summary>
    /// Releases the listener before base.Dispose shuts down and disposes the business logic, and
    /// clears the field so a later call skips this block.
    /// </summary>
    public override void Dispose()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        base.Dispose();
    }

    public async Task RestartServiceListenerIfNeededAsync()
    {
        if (_serviceListener == null)
        {
            RestartServiceListener();
            return;
        }

        await CheckServiceListenerAsync();
    }

    /// <summary>
    /// Precondition: _serviceListener is non-null, which the caller checks. It makes up to 3 pings,
    /// each with a 1000 ms timeout, and waits 1 s between them; if every ping times out, about 5 s
    /// pass (3 timeouts plus 2 delays) before the restart.
    /// </summary>
    private async Task CheckServiceListenerAsync()
    {
        const int maxAttempts = 3;
        const int pingTimeoutMs = 1000;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (await _serviceListener!.PingAsync(pingTimeoutMs))
            {
                return;
            }

            // There is no delay after the last failed attempt, so the restart follows at once.
            if (attempt < maxAttempts - 1)
            {
                await Task.Delay(1000);
            }
        }

        Log.Warn("Failed to ping UI - restarting service listener");
        RestartServiceListener();
    }

    /// <summary>
    /// Detaches and disposes any current listener, then creates a new one and subscribes it before
    /// Start, so a shutdown raised while it starts still reaches the logic.
    /// </summary>
    public void RestartServiceListener()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= ShutdownBusinessLogic;
            _serviceListener.Dispose();
        }

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += ShutdownBusinessLogic;
        _serviceListener.Start();
    }

    /// <summary>
    /// The listener starts only after the logic is ready and launched. WaitForBusinessLogicThread
    /// then blocks the calling thread until the logic task completes.
    /// </summary>
    public async Task RunUntilExit()
    {
        await StartBusinessLogic();

        RestartServiceListener();

        WaitForBusinessLogicThread();
    }
}
