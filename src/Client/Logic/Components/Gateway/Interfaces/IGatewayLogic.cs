using System.Collections.Generic;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The session's view of one gateway: processed each pass; connected once logged in over its control channel.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    bool IsConnected { get; }

    bool NeedsUpdate { get; }

    string GatewayName { get; }

    void ForceReconnect();

    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);

    void Process(Time currentTime);
}
