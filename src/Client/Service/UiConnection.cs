/*
 * Serves one UI over a TCP connection. The constructor wires the JSON-RPC channel and the RPC
 * target, then subscribes to the shared StatusProvider's events, so each StatusProvider send
 * becomes a notification to this UI. A channel drop or an explicit Dispose unsubscribes those
 * handlers and closes the RPC and the socket, one time only.
 */
using System.Net.Sockets;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Service;

/// <summary>
/// One connected UI: JSON-RPC over HeaderDelimitedMessageHandler with SystemTextJsonFormatter,
/// served by its own EmpowerRpcService. Sends the notifications currentState, samlLink (to the UI
/// instance that asked, or the first UI), weblink and storedSettings.
/// </summary>
public sealed class UiConnection : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, nulls are dropped and enums go as camelCase strings, so a
    /// payload such as new { url } is sent as {"url": ...}.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly TcpClient _client;
    private readonly StatusProvider _statusProvider;
    private readonly JsonRpc _rpc;
    /// <summary>
    /// Identifies this UI to its EmpowerRpcService and to the samlLink filter.
    /// </summary>
    private readonly Guid _liveAppInstance = Guid.NewGuid();
    /// <summary>
    /// 0 while live and 1 once disposed; only Interlocked.Exchange changes it, so concurrent
    /// Dispose calls tear down once.
    /// </summary>
    private int _disposed;

    public UiConnection(TcpClient client, StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb)
    {
        _client = client;
        _statusProvider = statusProvider;
        var stream = client.GetStream();
        var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = JsonOptions };
        _rpc = new UiJsonRpc(new HeaderDelimitedMessageHandler(stream, stream, formatter));
        _rpc.AddLocalRpcTarget(new EmpowerRpcService(statusProvider, incomingContractLogic, isWeb, _liveAppInstance));

        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        // A drop of the channel disposes the connection, which also unsubscribes it from
        // StatusProvider.
        _rpc.Disconnected += (_, args) =>
        {
            Log.Debug($"UI {_liveAppInstance} disconnected: {args.Reason}");
            Dispose();
        };
        _rpc.StartListening();
        Log.Info($"UI {_liveAppInstance} connected from {client.Client.RemoteEndPoint}.");
    }

    public Task Completion => _rpc.Completion;

    /// <summary>
    /// True when the UI answers a "ping" request in time; an error answer (a UI without a ping
    /// method) counts as an answer too.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMs)
    {
        // The timer starts here, so timeoutMs covers the whole call; 0 cancels at once.
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            // StreamJsonRpc waits for the reply even after the cancel, so the wait itself is bounded.
            await _rpc.InvokeWithCancellationAsync("ping", [], timeout.Token).WaitAsync(timeout.Token);
            return true;
        }
        catch (Exception e) when (e is OperationCanceledException or ConnectionLostException or ObjectDisposedException)
        {
            // A timeout, a lost channel or a disposed connection all count as no answer.
            return false;
        }
        catch (RemoteRpcException)
        {
            return true;
        }
    }

    private void SendCurrentState()
    {
        Notify("currentState", CurrentStateView.Create(_statusProvider));
    }

    private void SendSamlLink(string url, Guid? liveAppInstance)
    {
        // With no target instance, every subscribed connection forwards the link; otherwise only
        // the one whose id matches.
        if (liveAppInstance is null || liveAppInstance == _liveAppInstance)
        {
            Notify("samlLink", new { url });
        }
    }

    private void SendWeblink(string url)
    {
        Notify("weblink", new { url });
    }

    private void SendStoredSettings(string secureStorageBlob)
    {
        Notify("storedSettings", new { blob = secureStorageBlob });
    }

    private void Notify(string method, object argument)
    {
        // Events may still fire on another thread while Dispose runs; once the flag is set nothing
        // more is sent.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The caller does not wait for delivery; a failed send is only logged at debug level.
        _rpc.NotifyAsync(method, argument).ContinueWith(
            task => Log.Debug($"Notification '{method}' to UI {_liveAppInstance} failed: {task.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public void Dispose()
    {
        // Only the first caller passes; later calls, such as the Disconnected handler after an
        // explicit Dispose, return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _rpc.Dispose();
        _client.Dispose();
    }
}
