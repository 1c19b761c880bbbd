namespace ResturantOperatingSystem.Desktop.Components.Shared;

public static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Runs the action while holding the gate, and releases it however the action ends.
    /// </summary>
    public static async Task RunAsync(this SemaphoreSlim gate, Func<Task> action)
    {
        await gate.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            gate.Release();
        }
    }
}
