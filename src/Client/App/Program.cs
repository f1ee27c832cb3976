/*
 * Parses command-line settings, points logging into the data folder, then runs either the desktop
 * host or the headless service host; each stops on Ctrl+C or SIGTERM through
 * StatusProvider.Shutdown. Main maps outcomes to exit codes: 2 for bad arguments (printed with the
 * usage text), 1 for any exception escaping the run, 0 for a normal stop. Desktop mode wires a
 * LogicFactory's StatusProvider into EmpowerIncomingContractLogic and a UI listener and keeps a
 * background loop that restarts the listener; service mode hands the same kind of StatusProvider
 * to ServiceApp with a TCP server on the UI port.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;

namespace Shared.Client.App;

/// <summary>
/// Starts the client. Settings (command line):
/// --data &lt;folder&gt; (profiles, settings, secure storage, logs; default: the user's local application
/// data folder + "zt-client"), --port &lt;n&gt; (UI port on 127.0.0.1, default 39123),
/// --mode desktop|service, --client-type desktop|web, --log-level dump|trace|debug|info|warn|error|fatal.
/// The environment variable CLIENT_CRYPTO_KEY, when set, encrypts remembered credentials.
/// </summary>
public static class Program
{
    public const int DefaultUiPort = 39123;
    private static readonly TimeSpan ListenerCheckInterval = TimeSpan.FromSeconds(10);

    public static int Main(string[] args)
    {
        Settings settings;
        try
        {
            settings = Settings.Parse(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(Settings.Usage);
            // Exit code 2 marks invalid arguments, kept apart from 1 for a failed run.
            return 2;
        }

        // Logging is set up before the first log line, so the startup message and any later fatal
        // error land in the data folder's logs/application directory.
        Log.Level = settings.LogLevel;
        Log.Directory = Path.Combine(settings.DataFolder, "logs", "application");
        Log.Info($"Starting in {settings.Mode} mode for a {settings.ClientType} UI, data folder '{settings.DataFolder}'.");

        try
        {
            // Main is synchronous, so the desktop task is blocked on with
            // GetAwaiter().GetResult(), which rethrows the task's own exception rather than an
            // AggregateException, so the catch below logs the original.
            return settings.Mode == "service"
                ? RunService(settings)
                : RunDesktopAsync(settings).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log.Fatal($"The client stopped: {e}");
            return 1;
        }
    }

    /// <summary>
    /// Desktop mode: the business logic runs while UIs connect on the UI port; the listener is
    /// checked (and restarted when it fails) every 10 seconds. Ends when the UI quits or on
    /// Ctrl+C/SIGTERM.
    /// </summary>
    private static async Task<int> RunDesktopAsync(Settings settings)
    {
        App.RegisterAppExceptionHandler();
        var logicFactory = new LogicFactory(settings.DataFolder, settings.ClientType, settings.CryptoKey);
        var statusProvider = logicFactory.StatusProvider;
        // ClientIdleLogic.NotifyActivity becomes onActivity, so every UI request and every
        // lifecycle call except Shutdown counts as activity.
        var incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider, logicFactory.ClientIdleLogic.NotifyActivity);
        // The last argument is true only for the web client type.
        var listenerFactory = new UiServiceListenerFactory(settings.UiPort, statusProvider, incomingContractLogic,
            settings.ClientType == ClientType.Web);

        using (var app = new App(logicFactory, listenerFactory))
        using (RegisterStopSignals(statusProvider.Shutdown))
        using (var stopChecks = new CancellationTokenSource())
        {
            // The check loop is started but not awaited yet, so it runs alongside the app.
            var listenerChecks = CheckListenerAsync(app, stopChecks.Token);
            await app.RunUntilExit();
            // Cancelling makes the pending Task.Delay throw OperationCanceledException, which the
            // loop swallows, so awaiting it here completes instead of throwing; this happens
            // before the using blocks dispose App.
            stopChecks.Cancel();
            await listenerChecks;
        }

        Log.Info("Client stopped.");
        return 0;
    }

    private static async Task CheckListenerAsync(App app, CancellationToken cancellationToken)
    {
        try
        {
            while (true)
            {
                // A cancel that arrives during RestartServiceListenerIfNeededAsync is noticed at
                // the next Delay, which throws at once for a cancelled token.
                await Task.Delay(ListenerCheckInterval, cancellationToken);
                await app.RestartServiceListenerIfNeededAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Service mode: no UI; headless clients configure the profile and credentials through line
    /// commands on the UI port. Ends on Ctrl+C/SIGTERM.
    /// </summary>
    private static int RunService(Settings settings)
    {
        var logicFactory = new LogicFactory(settings.DataFolder, settings.ClientType, settings.CryptoKey, isService: true);
        using (var serviceApp = new ServiceApp(logicFactory.StatusProvider, new TcpServiceServerCommunicationFactory(settings.UiPort),
                   new ConfiguratorManager(), new AlwaysOnHeadlessPlatformTools(), logicFactory, settings.DataFolder))
        using (RegisterStopSignals(logicFactory.StatusProvider.Shutdown))
        {
            // The returned task is waited on synchronously, so ServiceApp and the signal
            // registration are disposed only after it completes.
            serviceApp.StartService(blocking: true).GetAwaiter().GetResult();
        }

        Log.Info("Client stopped.");
        return 0;
    }

    /// <summary>
    /// Both Ctrl+C and SIGTERM call the same stop action; disposing the returned object removes the
    /// SIGTERM registration, not the CancelKeyPress handler.
    /// </summary>
    private static IDisposable RegisterStopSignals(Action stop)
    {
        Console.CancelKeyPress += (_, args) =>
        {
            // Setting Cancel keeps the runtime from ending the process, leaving shutdown to
            // stop().
            args.Cancel = true;
            stop();
        };
        return PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Same for SIGTERM: the default termination is cancelled and stop() shuts the client
            // down.
            context.Cancel = true;
            stop();
        });
    }

    /// <summary>
    /// Immutable record; Parse replaces it with a with-copy for each recognised option.
    /// </summary>
    private sealed record Settings(string DataFolder, int UiPort, string Mode, ClientType ClientType, LogLevel LogLevel, string CryptoKey)
    {
        public const string Usage =
            "Usage: Shared [--data <folder>] [--port <n>] [--mode desktop|service] [--client-type desktop|web] " +
            "[--log-level dump|trace|debug|info|warn|error|fatal]";

        public static Settings Parse(string[] args)
        {
            // Defaults before any argument is read; CryptoKey is null when CLIENT_CRYPTO_KEY is
            // not set.
            var settings = new Settings(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zt-client"),
                DefaultUiPort, "desktop", ClientType.Desktop, LogLevel.Info,
                Environment.GetEnvironmentVariable("CLIENT_CRYPTO_KEY"));

            // Arguments are read as name/value pairs and a later repeat overrides an earlier one,
            // e.g. --port 1 --port 2 ends with port 2.
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                // A trailing name without a value, e.g. the single argument --mode, throws here.
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"'{name}' needs a value.");
                }

                // The pre-increment consumes the value, so the loop's own i++ lands on the next
                // name.
                var value = args[++i];
                // --port accepts 1 to 65535, so --port 0 or --port abc falls to the last arm and
                // throws; client type and log level match case-insensitively (WEB works), and
                // --data is made absolute against the current directory.
                settings = name switch
                {
                    "--data" => settings with { DataFolder = Path.GetFullPath(value) },
                    "--port" when int.TryParse(value, out var port) && port is > 0 and < 65536 => settings with { UiPort = port },
                    "--mode" when value is "desktop" or "service" => settings with { Mode = value },
                    "--client-type" when Enum.TryParse<ClientType>(value, true, out var clientType) => settings with { ClientType = clientType },
                    "--log-level" when Enum.TryParse<LogLevel>(value, true, out var logLevel) => settings with { LogLevel = logLevel },
                    _ => throw new ArgumentException($"Unknown setting or value: {name} {value}")
                };
            }

            return settings;
        }
    }
}
