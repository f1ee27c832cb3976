namespace Shared.Base.Types;

public class RetryTimerIncreasing : RetryTimer
{
    public RetryTimerIncreasing(TimePassed minTimeout, TimePassed maxTimeout, Behavior behavior = default) : base(minTimeout, behavior) { }
}
