namespace Shared.Client.App;

public enum AttentionLevelSetting
{
    None
}
