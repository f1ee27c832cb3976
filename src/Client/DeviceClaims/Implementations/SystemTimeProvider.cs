/*
 * Supplies the real UTC clock through ITimeProvider, TimingMonitor's default when it is given no
 * other provider.
 */
using System;

namespace Shared.Client.DeviceClaims.Implementations;

public class SystemTimeProvider : ITimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
