using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// A site the user is entitled to, with its apps.
/// </summary>
public record EntitledSite(string Id, string Name, List<AppShortcut> Apps);
