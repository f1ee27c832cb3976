namespace Shared.Base.Types;

/// <summary>
/// Tells when a retry is due. Inactive (the default, a reset timer) has always timed out, Normal
/// times out once the timeout has passed since the last restart, ForceNeverTimeout never does.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
        ForceNeverTimeout
    }

    private Time _startTime;
    private TimePassed _buffer;

    public RetryTimer(TimePassed timeout, Behavior behavior)
    {
        Timeout = timeout;
        TimeoutBehavior = behavior;
    }

    public Behavior TimeoutBehavior { get; set; }

    protected TimePassed Timeout { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        return TimeoutBehavior switch
        {
            Behavior.Inactive => true,
            Behavior.Normal => currentTime - _startTime >= Timeout + _buffer,
            _ => false
        };
    }

    public void RestartTimer(Time currentTime)
    {
        RestartTimer(currentTime, Behavior.Normal);
    }

    public virtual void RestartTimer(Time currentTime, Behavior behavior)
    {
        _startTime = currentTime;
        _buffer = 0;
        TimeoutBehavior = behavior;
    }

    public virtual void Reset()
    {
        _buffer = 0;
        TimeoutBehavior = Behavior.Inactive;
    }

    /// <summary>
    /// Delays the next time-out by the given time.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed buffer)
    {
        _buffer += buffer;
    }
}
