/*
 * Derives from ApiVersionIncompatibleException and also carries the NotAcceptableRestErrorContract
 * given at construction, exposed read-only as ErrorContract for code that catches it.
 */
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

public class ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract errorContract)
    : ApiVersionIncompatibleException(message, innerException)
{
    public NotAcceptableRestErrorContract ErrorContract { get; } = errorContract;
}
