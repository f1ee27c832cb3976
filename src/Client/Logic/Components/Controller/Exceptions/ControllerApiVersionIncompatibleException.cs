using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

public class ControllerApiVersionIncompatibleException : Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException
{
    public ControllerApiVersionIncompatibleException(string message, System.Exception innerException, NotAcceptableRestErrorContract errorContract) : base(message, innerException) { }
}
