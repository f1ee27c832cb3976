/*
 * Disposable service listener: start it, ping it with a millisecond timeout, watch OnShutdown.
 */
namespace Shared.Client.Service;

public interface IServiceListener : System.IDisposable
{
    event Action OnShutdown;

    void Start();

    Task<bool> PingAsync(int timeoutMs);
}
