/*
 * Starts and stops the client's processing. One Lazy task shared by WaitForReady and StartAsync
 * ensures the setup loads exactly once, whichever call comes first. StartAsync then connects the
 * VPN driver and loops over the session collection until the shutdown token is cancelled.
 * Shutdown, reached directly or through the status provider's event, only cancels that token.
 * Dispose also disposes the session collection and the driver.
 */
using System.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Client.Logic;

/// <summary>
/// The processing loop: loads the setup once, then runs the session collection about every 250 ms
/// until Shutdown (also raised by StatusProvider.OnShutdown, the UI's quit).
/// </summary>
public class BusinessLogic : IDisposable
{
    private static readonly TimeSpan LoopInterval = TimeSpan.FromMilliseconds(250);

    private readonly bool _waitForReady;
    private readonly SetupLogic _setupLogic;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly ProxyVpnDriver _vpnDriver;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Lazy makes both callers await the same LoadAsync task; a load that fails stays failed for
    /// every later await.
    /// </summary>
    private readonly Lazy<Task> _load;
    private bool _disposed;

    public BusinessLogic(bool waitForReady, SetupLogic setupLogic, SessionCollectionLogic sessionCollectionLogic,
        StatusProvider statusProvider, ProxyVpnDriver vpnDriver)
    {
        _vpnDriver = vpnDriver;
        _waitForReady = waitForReady;
        _setupLogic = setupLogic;
        _sessionCollectionLogic = sessionCollectionLogic;
        _load = new Lazy<Task>(() => _setupLogic.LoadAsync());
        statusProvider.OnShutdown += Shutdown;
    }

    /// <summary>
    /// Completes once profiles and settings are loaded; at once when made with waitForReady false
    /// (StartAsync loads them then).
    /// </summary>
    public Task WaitForReady() => _waitForReady ? _load.Value : Task.CompletedTask;

    public async Task StartAsync()
    {
        // An exception from loading escapes StartAsync here, before the VPN driver is connected.
        await _load.Value;
        _vpnDriver.Connect();
        Log.Info("Business logic running.");

        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                // A failing pass is logged and the loop goes on; only the shutdown token ends it.
                await _sessionCollectionLogic.ProcessAsync(Time.Now);
            }
            catch (Exception e)
            {
                Log.Error($"Processing failed: {e}");
            }

            try
            {
                // The token makes Shutdown end the wait at once instead of after up to 250 ms.
                await Task.Delay(LoopInterval, _shutdown.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        Log.Info("Business logic stopped.");
    }

    public void Shutdown()
    {
        // A repeated call neither logs nor cancels again.
        if (!_shutdown.IsCancellationRequested)
        {
            Log.Info("Shutdown requested.");
            _shutdown.Cancel();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so a second Dispose returns before disposing the components twice.
        _disposed = true;
        Shutdown();
        _sessionCollectionLogic.Dispose();
        _vpnDriver.Dispose();
    }
}
