namespace Shared.Client.Logic.Components.Controller.Types;

public class ControllerUrl
{
    public System.Uri Url { get; }
}
