/*
 * Computes the next retry time for a failed sync item by doubling a 15-second delay for each prior
 * attempt, up to 15 minutes.
 */
namespace ResturantOperatingSystem.Desktop.Application.Services;

public static class SyncRetryPolicy
{
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(15);

    public static DateTimeOffset GetNextRetryUtc(int priorAttempts, DateTimeOffset utcNow)
    {
        var exp = Math.Max(1, priorAttempts + 1);
        // The shift is capped at 10 and the factor at 60 (900/15). So 0 prior attempts give 15s, 3
        // give 120s, and 6 or more give 900s.
        var factor = Math.Min(1 << Math.Min(exp - 1, 10), (int)(MaxDelay.TotalSeconds / BaseDelay.TotalSeconds));
        var delay = TimeSpan.FromSeconds(BaseDelay.TotalSeconds * factor);
        if (delay > MaxDelay)
        {
            delay = MaxDelay;
        }

        return utcNow.Add(delay);
    }
}
