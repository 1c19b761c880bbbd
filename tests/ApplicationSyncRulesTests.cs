/*
 * Pins the retry delay the sync queue gives a failed push, measured from a fixed clock.
 */
using ResturantOperatingSystem.Desktop.Application.Services;

namespace ResturantOperatingSystem.Tests;

public class ApplicationSyncRulesTests
{
    private static readonly DateTimeOffset Now = new(2025, 1, 15, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A negative count gets the first 15-second delay; doubling six times from 15 would give 960
    /// seconds, so the 900-second cap applies, and forty also caps.
    /// </summary>
    [Theory]
    [InlineData(-3, 15)]
    [InlineData(6, 900)]
    [InlineData(40, 900)]
    public void Retry_delay_doubles_from_15_seconds_and_stops_at_15_minutes(int priorAttempts, int expectedSeconds)
    {
        Assert.Equal(Now.AddSeconds(expectedSeconds), SyncRetryPolicy.GetNextRetryUtc(priorAttempts, Now));
    }
}
