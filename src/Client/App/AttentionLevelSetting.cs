namespace Shared.Client.App;

/// <summary>
/// How strongly the UI draws attention to the client's state.
/// </summary>
public enum AttentionLevelSetting
{
    Normal,
    Low,
    High
}
