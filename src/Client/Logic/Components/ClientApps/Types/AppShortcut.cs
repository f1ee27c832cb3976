namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app of an entitled site the UI offers to open (its URL).
/// </summary>
public record AppShortcut(string Id, string Name, string Url, string Description);
