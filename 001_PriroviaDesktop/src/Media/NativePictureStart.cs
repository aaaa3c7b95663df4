/*
 * Runs a caller-supplied start routine at most twice. Each attempt gets its own linked
 * cancellation token, which is cancelled after TimeoutMs or when AttemptAbort fires.
 */
namespace Prirovia.Desktop.Media;

/// <summary>Fresh native picture-producer attempts: two attempts, 2.5 seconds per attempt.</summary>
public static class NativePictureStart
{
    public const int StartTimeoutMs = 2500;
    public const string StartFailed = "desktop-native-media-start-failed";
    public const int Attempts = 2;

    public sealed class Options<TMedia> where TMedia : class
    {
        // The flag is true on a retry.
        public required Func<CancellationToken, bool, Task<TMedia>> Create { get; init; }
        public required Func<bool> Eligible { get; init; }
        public CancellationToken AttemptAbort { get; init; }
        public Func<Action, double, Action>? Schedule { get; init; }
        public Action<int, Exception>? OnRetired { get; init; }
        public double TimeoutMs { get; init; } = StartTimeoutMs;
    }

    public static async Task<TMedia> StartAsync<TMedia>(Options<TMedia> options) where TMedia : class
    {
        var schedule = options.Schedule ?? ((callback, delay) =>
        {
            // The default scheduler fires once, and its returned action disposes the timer.
            var timer = new Timer(_ => callback(), null, TimeSpan.FromMilliseconds(delay), Timeout.InfiniteTimeSpan);
            return () => timer.Dispose();
        });
        var attempt = 1;
        while (true)
        {
            var start = CancellationTokenSource.CreateLinkedTokenSource(options.AttemptAbort);
            var cancelTimer = schedule(() =>
            {
                // The timer can fire after the failure path has already disposed this source, so
                // that case is ignored.
                try { start.Cancel(); }
                catch (ObjectDisposedException) { }
            }, options.TimeoutMs);
            try
            {
                return await options.Create(start.Token, attempt != 1);
            }
            catch (Exception error)
            {
                start.Dispose();
                // When the caller is no longer eligible, the original error is rethrown with no
                // retry.
                if (!options.Eligible()) throw;
                try { options.OnRetired?.Invoke(attempt, error); } catch { }
                // Example: attempt 1 fails, OnRetired(1, error) runs, and attempt 2 runs with the
                // retry flag true. If that fails too, OnRetired(2, error) runs and StartFailed is
                // thrown.
                if (attempt >= Attempts)
                    throw new NativeMediaException(StartFailed);
            }
            finally { cancelTimer(); }
            attempt++;
        }
    }
}
