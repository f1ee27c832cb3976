namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Profiles with the same group name are one choice for the user; the client picks one of them by
/// weight, and a weight of 0 marks the fallback used only when no weighted profile is reachable.
/// </summary>
public class ProfileGrouping(string name, int weight)
{
    public string Name { get; } = name;

    public int Weight { get; } = weight;

    public bool IsFallback => Weight == 0;
}
