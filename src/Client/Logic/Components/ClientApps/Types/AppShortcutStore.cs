using System.Collections.Generic;
using System.Linq;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The entitled sites and their apps, read from the session's current entitlement tokens (Source). An app without an
/// id gets one from its site and name.
/// </summary>
public class AppShortcutStore
{
    public Func<AuthorizationData> Source { get; set; }

    public List<EntitledSite> Sites => (Source?.Invoke()?.Tokens ?? []).Select(token => new EntitledSite(token.SiteInfo.Id, token.SiteInfo.Name,
        (token.SiteInfo.Apps ?? []).Select(app => app with { Id = app.Id ?? Ui.ProviderActions.UserAction.Base64UrlEncode($"{token.SiteInfo.Name}/{app.Name}") }).ToList()))
        .ToList();

    public AppShortcut Find(string id) => Sites.SelectMany(site => site.Apps).FirstOrDefault(app => app.Id == id);
}
