namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class NotAcceptableRestErrorContract
{
    public static NotAcceptableRestErrorContract FromBody(string body) => throw new NotImplementedException();
}
