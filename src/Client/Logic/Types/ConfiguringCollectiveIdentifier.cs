namespace Shared.Client.Logic.Types;

/// <summary>
/// The controller (host) that pushed a profile configuration.
/// </summary>
public record ConfiguringCollectiveIdentifier(string Name);
