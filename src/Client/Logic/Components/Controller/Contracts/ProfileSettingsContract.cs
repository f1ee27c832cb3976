using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The profiles a controller's administrator wants the client to have (profile URLs), sent with the authorization.
/// </summary>
public class ProfileSettingsContract
{
    public List<string> ProfileUrls { get; set; }
}
