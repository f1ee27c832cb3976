/*
 * Detects that the machine slept or was suspended by waking a background thread every
 * sleepTimeMillis and checking the clock. If more than sleepTimeMillis plus bufferTimeMillis has
 * passed, it sets a flag and the thread exits. SleepDetected reads that flag and throws until
 * Start has run, and again after Stop. Stop asks the thread to end, waits, interrupts it if
 * needed, and clears it so Start can be called again.
 */
using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

public class TimingMonitor : IDisposable
{
    private Thread? _monitoringThread;
    /// <summary>
    /// Volatile so that writes from the monitoring thread and from Stop are seen by the other
    /// thread.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile bool _sleepDetected;
    private bool _disposed;

    private readonly int _sleepTimeMillis;
    private readonly int _maxRunTime;
    private readonly ITimeProvider _timeProvider;

    public TimingMonitor(
        int sleepTimeMillis = 1000,
        int bufferTimeMillis = 500,
        ITimeProvider? timeProvider = null
    )
    {
        _sleepTimeMillis = sleepTimeMillis;
        // With the defaults the limit is 1000 + 500 = 1500 ms per cycle.
        _maxRunTime = _sleepTimeMillis + bufferTimeMillis;
        _timeProvider = timeProvider ?? new SystemTimeProvider();
    }

    public bool SleepDetected()
    {
        if (_monitoringThread == null)
            throw new ThreadStateException("Monitoring thread not started.");
        return _sleepDetected;
    }

    public void Start()
    {
        if (_monitoringThread != null)
            throw new InvalidOperationException("Monitor is already started.");

        _stopRequested = false;
        _sleepDetected = false;

        _monitoringThread = new Thread(() =>
        {
            try
            {
                var lastRun = _timeProvider.UtcNow;

                while (!_stopRequested)
                {
                    Thread.Sleep(_sleepTimeMillis);

                    if (_stopRequested)
                        break;

                    var currentRun = _timeProvider.UtcNow;
                    var realElapsed = currentRun - lastRun;

                    // Example with the defaults: a normal wake after about 1000 ms passes. If the
                    // machine was suspended for 30 s, about 31000 ms have elapsed, which exceeds
                    // 1500, so sleep is reported and the loop ends.
                    if (realElapsed.TotalMilliseconds > _maxRunTime)
                    {
                        _sleepDetected = true;
                        break;
                    }

                    // Each cycle is measured from the previous wake, so small delays do not add up
                    // across cycles.
                    lastRun = currentRun;
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.Debug("Monitoring thread interrupted.");
            }
            catch (Exception ex)
            {
                Log.Error($"Unexpected error while monitoring: {ex.Message}");
            }
        })
        {
            IsBackground = true,
            Name = "TimingMonitorThread"
        };

        _monitoringThread.Start();
    }

    public void Stop()
    {
        var thread = _monitoringThread;
        if (thread == null || !thread.IsAlive)
        {
            // A thread that ended by itself is forgotten too, so Start works again.
            _monitoringThread = null;
            return;
        }

        _stopRequested = true;

        // Give the thread a chance to gracefully exit
        if (!_monitoringThread!.Join(_sleepTimeMillis * 2))
        {
            Log.Warn("Thread join timeout reached. Interrupting thread...");
            _monitoringThread.Interrupt();
        }

        // After the interrupt this join has no timeout.
        _monitoringThread.Join();
        _monitoringThread = null;
    }

    /// <summary>
    /// A second Dispose returns at once; the first one stops the thread.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        Stop();
        _disposed = true;
    }
}
