namespace Shared.Service.Interfaces;

/// <summary>
/// The client run as a service: no UI, configured through a headless endpoint.
/// </summary>
public interface ISystemService : IDisposable
{
    Task StartService(bool blocking = false);
}
