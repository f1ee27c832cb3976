/*
 * Runs the headless endpoint in the background. Start opens the factory, publishes its endpoint,
 * and begins an accept loop on the thread pool. Each accepted stream is handed to the connection
 * factory on a task of its own, and the task is kept in a list guarded by a lock. One cancellation
 * token is shared by the loop and every connection. Dispose cancels it and closes the factory to
 * unblock a pending accept, then waits for the loop and the open connections.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Shared.Debug;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// Accepts headless client connections and runs each one on its own task until the client
/// closes it or the listener is disposed.
/// </summary>
public class ServiceListener : IDisposable
{
    /// <summary>
    /// Written to the working directory on Start, holding the endpoint headless clients connect to.
    /// </summary>
    public const string EndpointFileName = "service-endpoint";

    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly HeadlessConnectionFactory _connectionFactory;
    private readonly string _workingDirectory;
    /// <summary>
    /// Cancelled only in Dispose; its token reaches both AcceptAsync and every RunConnectionAsync
    /// call, so one Cancel ends them all.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Locked on itself because the accept loop adds to it while Dispose takes a snapshot from
    /// another thread.
    /// </summary>
    private readonly List<Task> _connections = [];
    private Task _acceptTask;

    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
        HeadlessConnectionFactory connectionFactory, string workingDirectory)
    {
        _communicationServerFactory = communicationServerFactory;
        _connectionFactory = connectionFactory;
        _workingDirectory = workingDirectory;
    }

    public void Start()
    {
        // Started first because Endpoint is only set by Start, and both the log line and the
        // endpoint file read it.
        _communicationServerFactory.Start();
        Log.Info($"Service endpoint listening on {_communicationServerFactory.Endpoint}");

        // A null working directory skips the file. CreateDirectory does nothing when the folder
        // already exists, and WriteAllText overwrites an older file.
        if (_workingDirectory is not null)
        {
            Directory.CreateDirectory(_workingDirectory);
            File.WriteAllText(Path.Combine(_workingDirectory, EndpointFileName), _communicationServerFactory.Endpoint);
        }

        _acceptTask = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            Stream stream;
            try
            {
                stream = await _communicationServerFactory.AcceptAsync(_cancellation.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
            {
                // Cancellation or a disposed factory ends the loop. Any other accept failure is
                // logged and the loop waits for the next client.
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Accepting a headless connection failed: {e.Message}");
                continue;
            }

            Log.Info("Headless client connected");
            lock (_connections)
            {
                // Finished connections are pruned on each new client, so the list holds only live
                // tasks plus those ended since the last accept.
                _connections.RemoveAll(task => task.IsCompleted);
                _connections.Add(RunConnectionAsync(stream));
            }
        }
    }

    private async Task RunConnectionAsync(Stream stream)
    {
        // The stream is disposed after the catch blocks run, whether the connection returned or
        // threw.
        await using (stream)
        {
            try
            {
                await _connectionFactory.RunConnectionAsync(stream, _cancellation.Token);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // These exceptions count as a normal end, such as the client going away or
                // shutdown cancelling the token. Nothing escapes either catch, so a connection
                // task does not fault.
                Log.Debug($"Headless connection ended: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Warn($"Headless connection failed: {e}");
            }
        }

        Log.Info("Headless client disconnected");
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        // Disposing the factory after Cancel makes a pending AcceptAsync throw, so the loop
        // returns even if the token is not observed.
        _communicationServerFactory.Dispose();

        Task[] pending;
        lock (_connections)
        {
            // _acceptTask is null when Start never ran; a completed task stands in because
            // Task.WaitAll rejects null entries.
            pending = [.. _connections, _acceptTask ?? Task.CompletedTask];
        }

        // The five-second limit bounds Dispose. Its result is not checked, so Dispose returns even
        // if some connections are still running.
        Task.WaitAll(pending, TimeSpan.FromSeconds(5));
    }
}
