/*
 * Runs a loopback TCP accept loop for UI clients and keeps the live connections in one list. The
 * accept loop, the completion callbacks, PingAsync and Dispose all share that list under a lock on
 * it. Start has to run before Port is read, since Port reads the bound listener; Start then
 * launches AcceptAsync, which wraps each accepted client in a UiConnection and drops it again when
 * its Completion finishes. PingAsync pings all connections at once and disposes the silent ones,
 * while Dispose ends the loop, stops the socket and disposes what is left. The status provider's
 * shutdown event is forwarded as OnShutdown from construction until Dispose.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Service;

/// <summary>
/// Accepts UI connections on 127.0.0.1:port, one UiConnection each. OnShutdown follows the UI's
/// quit (StatusProvider.OnShutdown).
/// </summary>
public sealed class UiServiceListener : IServiceListener
{
    private readonly int _port;
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly bool _isWeb;
    /// <summary>
    /// Cancelled only by Dispose; its token ends AcceptAsync, and IsCancellationRequested tells an
    /// expected stop from a failure.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Locked on itself because the accept loop, thread-pool continuations, PingAsync and Dispose
    /// change it from different threads.
    /// </summary>
    private readonly List<UiConnection> _connections = [];
    private TcpListener _listener;
    /// <summary>
    /// Null until Start; PingAsync treats null or completed as the listener no longer accepting.
    /// </summary>
    private Task _acceptTask;

    public UiServiceListener(int port, StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb)
    {
        _port = port;
        _statusProvider = statusProvider;
        _incomingContractLogic = incomingContractLogic;
        _isWeb = isWeb;
        // Subscribed in the constructor, so a UI quit is forwarded even before Start; Dispose
        // unsubscribes.
        _statusProvider.OnShutdown += RaiseShutdown;
    }

    public event Action OnShutdown;

    /// <summary>
    /// The port listened on (the given one, or the one chosen when given 0).
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        // ReuseAddress lets the port be bound again while sockets of an earlier listener on it are
        // still closing.
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
        Log.Info($"Listening for the UI on 127.0.0.1:{Port}.");
        // Not awaited: the loop runs on its own, and its Task is kept for PingAsync's liveness
        // check.
        _acceptTask = AcceptAsync(_stop.Token);
    }

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                // Dispose cancels the token and stops the listener, which surfaces here as one of
                // these exceptions; only a stop without cancellation is logged as an error.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Error($"UI listener stopped: {e.Message}");
                }

                return;
            }

            var connection = new UiConnection(client, _statusProvider, _incomingContractLogic, _isWeb);
            lock (_connections)
            {
                _connections.Add(connection);
            }

            // Removes the connection once it completes on its own. If PingAsync or Dispose removed
            // it first, List.Remove just returns false.
            _ = connection.Completion.ContinueWith(_ =>
            {
                lock (_connections)
                {
                    _connections.Remove(connection);
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// False when the listener no longer accepts, or when a connected UI did not answer (that UI is
    /// dropped).
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMs)
    {
        if (_acceptTask is null || _acceptTask.IsCompleted)
        {
            return false;
        }

        List<UiConnection> connections;
        lock (_connections)
        {
            // Snapshot, so the pings run without holding the lock and new connections can still be
            // added meanwhile.
            connections = _connections.ToList();
        }

        // Task.WhenAll keeps input order, so answers[i] belongs to connections[i]. For example,
        // answers true, false, true drop the second connection and return false.
        var answers = await Task.WhenAll(connections.Select(c => c.PingAsync(timeoutMs)));
        for (var i = 0; i < connections.Count; i++)
        {
            if (!answers[i])
            {
                lock (_connections)
                {
                    _connections.Remove(connections[i]);
                }

                connections[i].Dispose();
            }
        }

        // All over an empty array is true, so a running listener with no UI connected counts as
        // answering.
        return answers.All(answered => answered);
    }

    private void RaiseShutdown()
    {
        OnShutdown?.Invoke();
    }

    public void Dispose()
    {
        // Unsubscribed first, so no shutdown is forwarded during or after disposal.
        _statusProvider.OnShutdown -= RaiseShutdown;
        _stop.Cancel();
        // Null-conditional because Dispose may run without Start.
        _listener?.Stop();
        List<UiConnection> connections;
        lock (_connections)
        {
            connections = _connections.ToList();
            // Cleared under the lock but disposed outside it, so connection disposal runs without
            // holding the lock.
            _connections.Clear();
        }

        foreach (var connection in connections)
        {
            connection.Dispose();
        }
    }
}
