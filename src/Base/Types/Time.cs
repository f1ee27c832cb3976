/*
 * Wraps a DateTimeOffset so the loop's timers can compare points in time and get the TimePassed
 * between two of them. Adding a TimePassed gives a later point.
 */
namespace Shared.Base.Types;

/// <summary>
/// A point in time, as used by the processing loop and its timers.
/// </summary>
public readonly struct Time(DateTimeOffset value) : IComparable<Time>
{
    private readonly DateTimeOffset _value = value;

    public static Time Now => new(DateTimeOffset.UtcNow);

    public DateTimeOffset ToDateTimeOffset() => _value;

    public int CompareTo(Time other) => _value.CompareTo(other._value);

    public static Time operator +(Time time, TimePassed passed) => new(time._value + passed.ToTimeSpan());

    /// <summary>
    /// The result keeps fractional seconds: two times 1.5 s apart give a TimePassed of 1.5.
    /// </summary>
    public static TimePassed operator -(Time later, Time earlier) => TimePassed.FromTimeSpan(later._value - earlier._value);

    public static bool operator <(Time left, Time right) => left._value < right._value;

    public static bool operator >(Time left, Time right) => left._value > right._value;

    public static bool operator <=(Time left, Time right) => left._value <= right._value;

    public static bool operator >=(Time left, Time right) => left._value >= right._value;

    /// <summary>
    /// Round-trip ISO 8601 text, with the offset included.
    /// </summary>
    public override string ToString() => _value.ToString("O");
}
