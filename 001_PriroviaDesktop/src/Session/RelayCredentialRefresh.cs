using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

public enum RelayCredentialRefreshOutcome
{
    Applied,
    Failed,
    Unsupported,
    Stopped
}

/// <summary>
/// Keeps a live session's relay credential current: a minute before the credential in force
/// expires, a new one is requested and applied. A failed attempt is retried while the old
/// credential still holds; a session that is no longer live stops the schedule.
/// </summary>
public static class RelayCredentialRefresh
{
    public const long LeadMs = 60_000;
    public const long RetryMs = 5_000;

    public interface ITimer
    {
        void Cancel();
    }

    public sealed class Options
    {
        public required RelayCredential Initial { get; init; }
        public required Func<bool> Live { get; init; }
        public required Func<double> Now { get; init; }
        /// <summary>Runs the action once after the delay in milliseconds; null uses SystemTimer.</summary>
        public Func<Action, long, ITimer>? SetTimer { get; init; }
        public required Func<Task<RelayCredential>> Request { get; init; }
        /// <summary>A NotSupportedException here means the media cannot take new credentials.</summary>
        public required Func<RelayCredential, Task> Apply { get; init; }
        public Action<Result>? OnResult { get; init; }
    }

    /// <summary>Credential is the applied one, set only for Applied.</summary>
    public sealed record Result(RelayCredentialRefreshOutcome Outcome, RelayCredential? Credential);

    /// <summary>A thread-pool timer whose action runs back on the scheduling context, if any.</summary>
    public static readonly Func<Action, long, ITimer> SystemTimer = (action, delayMs) =>
    {
        var context = SynchronizationContext.Current;
        return new SystemTimerHandle(new Timer(_ =>
        {
            if (context is null) action();
            else context.Post(_ => action(), null);
        }, null, Math.Clamp(delayMs, 0, int.MaxValue), Timeout.Infinite));
    };

    /// <summary>Epoch milliseconds of an expiry timestamp; NaN when it does not parse.</summary>
    public static double ParseExpiryMs(string? expiresAt) => JsDate.Parse(expiresAt);

    /// <summary>Arms the first refresh for the initial credential; cancelling the returned timer
    /// ends the schedule.</summary>
    public static ITimer Schedule(Options options)
    {
        var schedule = new Refresh(options);
        schedule.Arm(options.Initial);
        return schedule;
    }

    private sealed class SystemTimerHandle(Timer timer) : ITimer
    {
        public void Cancel() => timer.Dispose();
    }

    private sealed class Refresh(Options options) : ITimer
    {
        private readonly Func<Action, long, ITimer> setTimer = options.SetTimer ?? SystemTimer;
        private ITimer? pending;
        private volatile bool cancelled;

        public void Cancel()
        {
            cancelled = true;
            pending?.Cancel();
        }

        internal void Arm(RelayCredential credential)
        {
            var expiresAt = ParseExpiryMs(credential.ExpiresAt);
            // Without a readable expiry there is nothing to schedule against.
            if (!double.IsFinite(expiresAt)) { Report(RelayCredentialRefreshOutcome.Unsupported, null); return; }
            Wait(expiresAt, Math.Max(RetryMs, expiresAt - LeadMs - options.Now()));
        }

        private void Wait(double expiresAt, double delayMs)
        {
            if (!cancelled) pending = setTimer(() => _ = Run(expiresAt), (long)Math.Ceiling(delayMs));
        }

        private async Task Run(double expiresAt)
        {
            if (cancelled) return;
            if (!options.Live()) { Report(RelayCredentialRefreshOutcome.Stopped, null); return; }
            RelayCredential next;
            try
            {
                next = await options.Request();
                if (cancelled) return;
                await options.Apply(next);
            }
            catch (NotSupportedException)
            {
                Report(RelayCredentialRefreshOutcome.Unsupported, null);
                return;
            }
            catch
            {
                Report(RelayCredentialRefreshOutcome.Failed, null);
                if (options.Now() + RetryMs < expiresAt) Wait(expiresAt, RetryMs);
                else Report(RelayCredentialRefreshOutcome.Stopped, null);
                return;
            }
            Report(RelayCredentialRefreshOutcome.Applied, next);
            Arm(next);
        }

        private void Report(RelayCredentialRefreshOutcome outcome, RelayCredential? credential)
        {
            try { options.OnResult?.Invoke(new Result(outcome, credential)); }
            catch { }
        }
    }
}
