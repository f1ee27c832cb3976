using Shared.Client.DeviceClaims;

namespace Shared.Client.Logic.Factory;

public class LogicFactory
{
    public Os OsInformation { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady) => throw new NotImplementedException();
}
