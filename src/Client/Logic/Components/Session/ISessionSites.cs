using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Deploys the entitled sites once the session is signed in and runs the gateway logic each pass.
/// A session without one stays LoggedIn without sites.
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

    /// <summary>
    /// Raised with the site statuses (by site name) after each change.
    /// </summary>
    event Action<Dictionary<string, SiteStatus>> OnSitesChanged;
}
