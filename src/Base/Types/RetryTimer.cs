namespace Shared.Base.Types;

public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        ForceNeverTimeout
    }

    public RetryTimer(TimePassed timeout, Behavior behavior) { }

    public Behavior TimeoutBehavior { get; set; }

    public bool HasTimedOut(Time currentTime) => throw new NotImplementedException();

    public void RestartTimer(Time currentTime) => throw new NotImplementedException();

    public void RestartTimer(Time currentTime, Behavior behavior) => throw new NotImplementedException();

    public void Reset() => throw new NotImplementedException();

    public void AddTimeoutBuffer(TimePassed buffer) => throw new NotImplementedException();
}
