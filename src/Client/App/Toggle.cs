namespace Shared.Client.App;

public enum Toggle
{
    None
}
