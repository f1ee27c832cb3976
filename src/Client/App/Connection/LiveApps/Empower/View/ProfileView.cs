/*
 * Copies six Profile values at construction, so later Profile changes don't show; Group and Weight
 * are null when the profile has no Grouping.
 */
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class ProfileView(Profile profile)
{
    public string Id { get; } = profile.ExtractedId;

    public string Name { get; } = profile.Name;

    public string Controller { get; } = profile.ControllerHost;

    public string IdentityProvider { get; } = profile.IdentityProviderName;

    public string Group { get; } = profile.Grouping?.Name;

    public int? Weight { get; } = profile.Grouping?.Weight;
}
