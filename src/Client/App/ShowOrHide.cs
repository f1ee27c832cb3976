namespace Shared.Client.App;

public enum ShowOrHide
{
    None
}
