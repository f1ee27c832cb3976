namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose timeout doubles on each restart, from the minimum up to the maximum, and
/// goes back to the minimum on Reset.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _minTimeout;
    private readonly TimePassed _maxTimeout;
    private bool _started;

    public RetryTimerIncreasing(TimePassed minTimeout, TimePassed maxTimeout, Behavior behavior = default) : base(minTimeout, behavior)
    {
        _minTimeout = minTimeout;
        _maxTimeout = maxTimeout;
    }

    public override void RestartTimer(Time currentTime, Behavior behavior)
    {
        if (_started)
        {
            var doubled = new TimePassed(Timeout.Seconds * 2);
            Timeout = doubled > _maxTimeout ? _maxTimeout : doubled;
        }

        _started = true;
        base.RestartTimer(currentTime, behavior);
    }

    public override void Reset()
    {
        _started = false;
        Timeout = _minTimeout;
        base.Reset();
    }
}
