/*
 * Schedules timers and deferred work on the caller's synchronization context: through a current
 * MediaLoop if there is one, otherwise through a thread timer that posts back. Each scheduling
 * call returns an Action that cancels it.
 */
namespace Prirovia.Desktop.Kernel;

public static class KernelLoop
{
    public static Action Interval(Action callback, double periodMs) => Start(callback, periodMs, repeat: true);

    public static Action Timeout(Action callback, double delayMs) => Start(callback, delayMs, repeat: false);

    static Action Start(Action callback, double ms, bool repeat)
    {
        var context = SynchronizationContext.Current;
        if (context is Prirovia.Desktop.Media.MediaLoop loop)
        {
            var timer = repeat ? loop.Interval(callback, ms) : loop.Schedule(callback, ms);
            return timer.Cancel;
        }
        // Stops a tick already fired or posted from running its callback after cancel.
        var cancelled = false;
        // A negative delay clamps to zero. Repeating timers reuse the delay as their period, and
        // one-shot timers get an infinite period.
        var delay = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        var threadTimer = new System.Threading.Timer(_ =>
        {
            if (context is null)
            {
                if (!cancelled) callback();
            }
            else context.Post(_ => { if (!cancelled) callback(); }, null);
        }, null, delay, repeat ? delay : System.Threading.Timeout.InfiniteTimeSpan);
        return () => { cancelled = true; threadTimer.Dispose(); };
    }

    public static void Defer(Action action)
    {
        var context = SynchronizationContext.Current;
        if (context is null) ThreadPool.QueueUserWorkItem(_ => action());
        else context.Post(_ => action(), null);
    }

    public static TaskCompletionSource<T> Deferred<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static void Forget(Task task)
    {
        // Reading Exception marks a faulted task's error as observed; other outcomes are ignored.
        task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }
}
