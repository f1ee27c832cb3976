using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Hook for the VPN part (part 4): deploys the entitled sites once the session is signed in and runs
/// the gateway logic each pass. A session without one (the default until part 4 is wired in
/// SessionLogicFactory) stays LoggedIn without sites.
/// </summary>
public interface ISessionSites : IDisposable
{
    /// <summary>
    /// Called on every pass while signed in and not suspended; true once the sites are deployed.
    /// </summary>
    Task<bool> ProcessAsync(Time currentTime);

    /// <summary>
    /// Takes the sites down (logout, suspend).
    /// </summary>
    Task UndeployAsync();
}
