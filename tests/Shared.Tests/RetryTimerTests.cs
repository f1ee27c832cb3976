/*
 * Checks RetryTimer's timeout behaviors, its added buffers, and RetryTimerIncreasing's doubling
 * back-off, on times counted in seconds from one fixed instant.
 */
using System;
using Shared.Base.Types;

namespace Shared.Tests;

public class RetryTimerTests
{
    private static readonly Time T0 = new(new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero));

    private static Time At(double seconds) => T0 + new TimePassed(seconds);

    [Fact]
    public void BehaviorsDecideTimeout()
    {
        // An inactive timer counts as timed out at once, so a first attempt is never delayed.
        var timer = new RetryTimer(10, default);
        Assert.Equal(RetryTimer.Behavior.Inactive, timer.TimeoutBehavior);
        Assert.True(timer.HasTimedOut(T0));

        timer.RestartTimer(T0);
        Assert.False(timer.HasTimedOut(At(9.9)));
        // The timeout is reached at exactly ten seconds, not only after them.
        Assert.True(timer.HasTimedOut(At(10)));

        timer.RestartTimer(T0, RetryTimer.Behavior.ForceNeverTimeout);
        Assert.False(timer.HasTimedOut(At(100000)));

        timer.Reset();
        Assert.Equal(RetryTimer.Behavior.Inactive, timer.TimeoutBehavior);
        Assert.True(timer.HasTimedOut(T0));
    }

    [Fact]
    public void TimeoutBufferDelaysUntilRestart()
    {
        var timer = new RetryTimer(10, RetryTimer.Behavior.Normal);
        timer.RestartTimer(T0);
        // Buffers add up: 10 + 3 + 2 gives a timeout at 15 seconds.
        timer.AddTimeoutBuffer(3);
        timer.AddTimeoutBuffer(2);
        Assert.False(timer.HasTimedOut(At(14.9)));
        Assert.True(timer.HasTimedOut(At(15)));

        timer.RestartTimer(T0);
        // Restarting drops the buffer and goes back to the plain 10 seconds.
        Assert.True(timer.HasTimedOut(At(10)));
    }

    [Fact]
    public void IncreasingTimerDoublesUpToMaxAndResetsToMin()
    {
        var timer = new RetryTimerIncreasing(2, 10);
        Assert.True(timer.HasTimedOut(T0));

        // Each restart doubles the wait from 2: 2, 4, 8, then 16 is capped at 10 and stays there.
        foreach (var expected in new[] { 2, 4, 8, 10, 10 })
        {
            timer.RestartTimer(T0);
            Assert.False(timer.HasTimedOut(At(expected - 0.1)));
            Assert.True(timer.HasTimedOut(At(expected)));
        }

        timer.Reset();
        Assert.True(timer.HasTimedOut(T0));
        // After Reset, the next restart starts again from the 2-second minimum.
        timer.RestartTimer(T0);
        Assert.True(timer.HasTimedOut(At(2)));
    }
}
