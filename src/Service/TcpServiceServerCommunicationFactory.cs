using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>
/// The headless endpoint on loopback TCP only; port 0 picks a free port.
/// </summary>
public class TcpServiceServerCommunicationFactory(int port) : IServiceServerCommunicationFactory
{
    /// <summary>
    /// Loopback only, so only processes on this machine can connect; port 0 lets the system choose.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);

    public string Endpoint { get; private set; }

    public void Start()
    {
        _listener.Start();
        // Read after Start so a requested port of 0 shows the port actually bound.
        Endpoint = _listener.LocalEndpoint.ToString();
    }

    public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
    {
        var socket = await _listener.AcceptSocketAsync(cancellationToken);
        // ownsSocket: disposing the stream closes the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Dispose();
    }
}
