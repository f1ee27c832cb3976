namespace Shared.Client.App;

/// <summary>
/// A controller override of a user setting; Unset leaves the user's choice in force.
/// </summary>
public enum Toggle
{
    Unset,
    On,
    Off
}
