/*
 * Holds a duration as double seconds and converts to and from TimeSpan. Ints convert implicitly,
 * so RetryTimer can assign 0 to its buffer; a default TimePassed is zero seconds.
 */
namespace Shared.Base.Types;

/// <summary>
/// A duration in seconds.
/// </summary>
public readonly struct TimePassed(double seconds) : IComparable<TimePassed>
{
    public double Seconds { get; } = seconds;

    /// <summary>
    /// Lets int literals stand for whole seconds, so 5 becomes 5.0 s.
    /// </summary>
    public static implicit operator TimePassed(int seconds) => new(seconds);

    public static TimePassed FromTimeSpan(TimeSpan timeSpan) => new(timeSpan.TotalSeconds);

    public TimeSpan ToTimeSpan() => TimeSpan.FromSeconds(Seconds);

    public int CompareTo(TimePassed other) => Seconds.CompareTo(other.Seconds);

    public static TimePassed operator +(TimePassed left, TimePassed right) => new(left.Seconds + right.Seconds);

    public static bool operator <(TimePassed left, TimePassed right) => left.Seconds < right.Seconds;

    public static bool operator >(TimePassed left, TimePassed right) => left.Seconds > right.Seconds;

    public static bool operator <=(TimePassed left, TimePassed right) => left.Seconds <= right.Seconds;

    public static bool operator >=(TimePassed left, TimePassed right) => left.Seconds >= right.Seconds;

    /// <summary>
    /// Prints the seconds with an s suffix, e.g. 2.5s.
    /// </summary>
    public override string ToString() => $"{Seconds}s";
}
