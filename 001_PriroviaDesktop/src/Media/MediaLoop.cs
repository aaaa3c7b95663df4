using System.Collections.Concurrent;
using System.Diagnostics;

namespace Prirovia.Desktop.Media;

/// <summary>Monotonic runtime clock for the media loop.</summary>
public static class MonoClock
{
    public static double NowMs => Stopwatch.GetElapsedTime(Origin).TotalMilliseconds;

    /// <summary>Wall-clock milliseconds since the Unix epoch.</summary>
    public static double WallMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Origin is taken once per process, so NowMs is elapsed time since first use of the class and
    /// never goes backwards.
    /// </summary>
    private static readonly long Origin = Stopwatch.GetTimestamp();
}

/// <summary>The media session's single execution loop.  A dedicated thread
/// drains an ordered, never-dropped queue and installs itself as the
/// ambient <see cref="SynchronizationContext"/> so continuations resume
/// there.  A faulting work item is logged and the loop continues;
/// completion for its caller is reported where the work is
/// enqueued.</summary>
public sealed class MediaLoop : SynchronizationContext, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue =
        new(new ConcurrentQueue<(SendOrPostCallback, object)>());
    private readonly Thread thread;
    private volatile bool disposed;

    public MediaLoop(string name = "prirovia-media")
    {
        thread = new Thread(Run) { IsBackground = true, Name = name };
        thread.Start();
    }

    public bool OnLoop => ReferenceEquals(Thread.CurrentThread, thread);
    public int ManagedThreadId => thread.ManagedThreadId;

    private void Run()
    {
        // Setting the context on the loop thread makes awaits inside queued work resume on this
        // loop.
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            // A faulting item is only logged, so one failure never stops the items queued behind
            // it.
            try { callback(state); }
            catch (Exception error)
            {
                Trace.TraceError($"prirovia-media-loop unhandled {error.GetType().Name}");
            }
        }
    }

    public override void Post(SendOrPostCallback callback, object state)
    {
        TryEnqueue(callback, state);
    }

    private bool TryEnqueue(SendOrPostCallback callback, object state)
    {
        if (disposed) return false;
        // CompleteAdding may run between the disposed check and Add; the resulting exception is
        // swallowed and the work is reported as not queued.
        try { queue.Add((callback, state)); return true; } catch (InvalidOperationException) { return false; }
    }

    public override void Send(SendOrPostCallback callback, object state)
    {
        // On the loop thread the callback runs inline; waiting on the queue there would deadlock.
        if (OnLoop) { callback(state); return; }
        using var done = new ManualResetEventSlim();
        Exception failure = null;
        if (!TryEnqueue(_ =>
        {
            try { callback(state); }
            catch (Exception error) { failure = error; }
            finally { done.Set(); }
        }, null)) throw new ObjectDisposedException(nameof(MediaLoop));
        done.Wait();
        // The exception from the loop thread is rethrown on the caller's thread.
        if (failure != null) throw failure;
    }

    /// <summary>
    /// The loop is one shared context, so copies return the same instance.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public void Post(Action action) => Post(_ => action(), null);

    /// <summary>Runs an asynchronous operation to completion on the loop.</summary>
    public Task<T> Run<T>(Func<Task<T>> operation)
    {
        var result = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda becomes an async void delegate. Its exceptions are caught here and
        // routed to the task, not to the loop's error log.
        if (!TryEnqueue(async _ =>
        {
            try { result.TrySetResult(await operation()); }
            catch (Exception error) { result.TrySetException(error); }
        }, null))
            result.TrySetException(new ObjectDisposedException(nameof(MediaLoop)));
        return result.Task;
    }

    /// <summary>Asynchronous operation that yields no value.</summary>
    public Task Run(Func<Task> operation) =>
        Run<bool>(async () =>
        {
            await operation();
            return true;
        });

    /// <summary>Runs a synchronous action on the loop and completes when done.</summary>
    public Task<T> Invoke<T>(Func<T> operation) =>
        Run(() => Task.FromResult(operation()));

    /// <summary>A cancellable one-shot timer whose callback delivers on the
    /// loop; callback faults are logged by the loop.</summary>
    public IMediaTimer Schedule(Action callback, double delayMs) =>
        new LoopTimer(this, callback, delayMs, false);

    /// <summary>A cancellable repeating timer; an overlapping firing is
    /// skipped rather than queued behind the one in flight.</summary>
    public IMediaTimer Interval(Action callback, double periodMs) =>
        new LoopTimer(this, callback, periodMs, true);

    /// <summary>Stops accepting work, lets queued work finish, and joins.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        queue.CompleteAdding();
        // The loop cannot join itself; from outside, the wait is bounded at two seconds.
        if (!OnLoop) thread.Join(2000);
    }

    private sealed class LoopTimer : IMediaTimer
    {
        private readonly Timer timer;
        private volatile bool cancelled;
        private int queued;

        public LoopTimer(MediaLoop loop, Action callback, double delayMs, bool repeat)
        {
            // Negative delays are clamped to zero. A repeating timer uses the same value as its
            // period.
            var due = TimeSpan.FromMilliseconds(Math.Max(0, delayMs));
            timer = new Timer(_ =>
            {
                // The flag stays at 1 until the queued firing runs, so ticks arriving meanwhile
                // are dropped rather than piling up.
                if (repeat && Interlocked.Exchange(ref queued, 1) == 1) return;
                loop.Post(() =>
                {
                    // The flag is cleared before the cancellation check, so a cancelled timer
                    // cannot leave it stuck.
                    Volatile.Write(ref queued, 0);
                    // A firing already posted before Cancel still reaches this check and is
                    // skipped.
                    if (!cancelled) callback();
                });
            }, null, due, repeat ? due : Timeout.InfiniteTimeSpan);
        }

        public void Cancel()
        {
            cancelled = true;
            timer.Dispose();
        }
    }
}
