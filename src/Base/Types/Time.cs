namespace Shared.Base.Types;

public struct Time
{
    public System.DateTimeOffset ToDateTimeOffset() => throw new NotImplementedException();
}
