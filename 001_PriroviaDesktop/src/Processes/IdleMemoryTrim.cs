namespace Prirovia.Desktop.Processes;

/// <summary>
/// Compacts the managed heap once the process has stayed idle for the given delay. Each Request
/// starts the wait again, Cancel drops a pending trim, and Dispose ends the trims for good.
/// </summary>
public sealed class IdleMemoryTrim : IDisposable
{
    private readonly Lock gate = new();
    private readonly Timer timer;
    private readonly TimeSpan delay;
    private readonly bool aggressive;
    private bool disposed;

    /// <param name="aggressive">Also hand the freed memory back to the system, for a process that
    /// stays small while it waits.</param>
    public IdleMemoryTrim(double delayMs, bool aggressive = false)
    {
        delay = TimeSpan.FromMilliseconds(delayMs);
        this.aggressive = aggressive;
        timer = new Timer(_ => Trim());
    }

    public void Request()
    {
        lock (gate) if (!disposed) timer.Change(delay, Timeout.InfiniteTimeSpan);
    }

    public void Cancel()
    {
        lock (gate) if (!disposed) timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            timer.Dispose();
        }
    }

    private void Trim()
    {
        lock (gate) if (disposed) return;
        GC.Collect(GC.MaxGeneration, aggressive ? GCCollectionMode.Aggressive : GCCollectionMode.Forced,
            blocking: true, compacting: true);
    }
}
