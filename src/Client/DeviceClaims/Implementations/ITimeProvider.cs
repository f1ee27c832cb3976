/*
 * Gives the current UTC time through an interface instead of a static clock.
 */
namespace Shared.Client.DeviceClaims.Implementations;

public interface ITimeProvider
{
    System.DateTime UtcNow { get; }
}
