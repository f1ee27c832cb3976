namespace Shared.Base.Types;

public struct TimePassed
{
    public static implicit operator TimePassed(int seconds) => throw new NotImplementedException();
}
