/*
 * Owns a BusinessLogic made by the LogicFactory and runs it on a thread-pool task.
 * StartBusinessLogic waits for readiness, logs process, OS, runtime and host details, and installs
 * the native SSL and FIDO2 log callbacks when debug logging is on. It then launches StartAsync
 * without awaiting it. WaitForBusinessLogicThread later blocks on that stored task, so subclasses
 * call the start method first. ShutdownBusinessLogic lets subclasses stop the logic from event
 * handlers while the task is still being waited on.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Ssl;
using Shared.Utility.Version;
using Shared.FIDO2;
using Shared.Client.DeviceClaims;

namespace Shared.Client.App;

public class ApplicationContext : IDisposable
{
    private readonly BusinessLogic _businessLogic;
    private readonly Os _osInformation;

    private Task? _businessLogicTask;
    /// <summary>
    /// Static delegate fields keep the callbacks handed to the native wrappers referenced for the
    /// whole process, instead of creating a new delegate on each call.
    /// </summary>
    private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
    private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

    /// <summary>
    /// waitForReady is only forwarded to CreateBusinessLogic; ServiceApp passes false here.
    /// </summary>
    protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
    {
        _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
        _osInformation = logicFactory.OsInformation;
    }

    public virtual void Dispose()
    {
        if (_businessLogic == null)
        {
            return;
        }

        _businessLogic.Shutdown();
        _businessLogic.Dispose();
    }

    protected void ShutdownBusinessLogic()
    {
        Log.Debug("Shutdown business logic");
        _businessLogic?.Shutdown();
    }

    protected async Task StartBusinessLogic()
    {
        await _businessLogic.WaitForReady();

        Log.Info("Process starting.");
        Log.Info($"Running as user '{Environment.UserName}'.");
        Log.Info($"Client Version: {ApplicationVersion.Current()?.Version}");
        Log.Info($"OS Information: {_osInformation.Name} {_osInformation.Version}");
        Log.Info($"Runtime Version: {Environment.Version}");
        Log.Info($"Hostname: {Environment.MachineName}");
        Log.Info($"DNS Hostname: {Dns.GetHostName()}");

        SetShimLogging();

        Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");

        // StartAsync runs on the thread pool and is not awaited, so this method returns as soon as
        // it is launched; the debug line below is written at launch time.
        _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());

        Log.Debug("BusinessLogic Thread ended");
    }

    private static void SetShimLogging()
    {
        // Native shim logging is hooked up only when Log.Level is Debug or lower; at higher levels
        // no callbacks are registered.
        if (Log.Level > LogLevel.Debug)
        {
            return;
        }

        SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
        Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
    }

    private static void LogFunction(string text)
    {
        Log.Debug($"SHIM: '{text}'");
    }

    protected void WaitForBusinessLogicThread()
    {
        Log.Debug("Waiting for logic thread to end");

        // The task is null when StartBusinessLogic has not run, and then there is nothing to wait
        // for.
        if (_businessLogicTask == null)
        {
            return;
        }

        // GetResult blocks and rethrows the task's own exception, not an AggregateException.
        _businessLogicTask.GetAwaiter().GetResult();

        Log.Debug("Logic thread ended");
    }
}
