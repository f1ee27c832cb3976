using System.IO;
using System.Threading;

namespace Shared.Service.Interfaces;

/// <summary>
/// The server side of the headless endpoint: accepts client connections as streams.
/// </summary>
public interface IServiceServerCommunicationFactory : IDisposable
{
    /// <summary>
    /// Where headless clients connect (for TCP "127.0.0.1:port"); set by Start.
    /// </summary>
    string Endpoint { get; }

    void Start();

    /// <summary>
    /// Waits for the next client; throws OperationCanceledException or ObjectDisposedException
    /// once the server is stopped.
    /// </summary>
    Task<Stream> AcceptAsync(CancellationToken cancellationToken);
}
