namespace Shared.Client.App;

/// <summary>
/// Whether the UI shows a feature; Show is the default when the controller says nothing.
/// </summary>
public enum ShowOrHide
{
    Show,
    Hide
}
