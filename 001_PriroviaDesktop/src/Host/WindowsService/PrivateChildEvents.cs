/*
 * Bridges a private child process to event callbacks. Two pool-thread pumps read stdout and stderr
 * and post each chunk to the SynchronizationContext that was current at construction. Exit is
 * dispatched only after both pumps end, and Retired completes with it. Stdin writes run one after
 * another on a task chain, and End closes stdin at the tail of that chain.
 */
namespace Prirovia.Desktop.Host.WindowsService;

using Prirovia.Desktop.Host;

sealed class PrivateChildEvents
{
    public Action<byte[]>? Stdout;
    public Action<byte[]>? Stderr;
    public Action<int>? Exit;
    public Action? StdinError;
    public int? ExitCode { get; private set; }

    private readonly IPrivateChild child;
    /// <summary>
    /// When the context is null, callbacks run directly on the pump or watcher thread.
    /// </summary>
    private readonly SynchronizationContext? loop = SynchronizationContext.Current;
    private readonly TaskCompletionSource<int> exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Each write and the final close are chained onto this task, so they run in call order.
    /// </summary>
    private Task writes = Task.CompletedTask;
    private bool inputClosed;

    // `exited` settles after BOTH output pumps reach EOF and the exit is dispatched, so a
    // caller awaiting Retired knows no more output frames are coming.
    public Task Retired => exited.Task;

    public PrivateChildEvents(IPrivateChild child)
    {
        this.child = child;
        var stdout = Pump(child.Stdout, data => Stdout?.Invoke(data));
        var stderr = Pump(child.Stderr, data => Stderr?.Invoke(data));
        _ = WatchExitAsync();

        async Task WatchExitAsync()
        {
            var sc = 0;
            // A faulted exit task is reported as exit code -1.
            try { sc = await child.Exited.ConfigureAwait(false); } catch { sc = -1; }
            // Waiting for both pumps means Exit is posted only after every output chunk has been
            // posted.
            try { await Task.WhenAll(stdout, stderr).ConfigureAwait(false); } catch { }
            Post(() =>
            {
                ExitCode = sc;
                try { Exit?.Invoke(sc); }
                finally { exited.TrySetResult(sc); }
            });
        }
    }

    void Post(Action action)
    {
        if (loop is null) { action(); return; }
        loop.Post(_ => action(), null);
    }

    Task Pump(Stream stream, Action<byte[]> deliver) => Task.Run(() =>
    {
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var count = stream.Read(buffer, 0, buffer.Length);
                // A read of zero means EOF; a read exception also ends the pump silently.
                if (count <= 0) break;
                // The chunk is copied because the buffer is reused by the next read before the
                // posted callback runs.
                var data = buffer.AsSpan(0, count).ToArray();
                Post(() => deliver(data));
            }
        }
        catch { }
    });

    public void Write(byte[] data)
    {
        // Writes after End or Destroy report StdinError instead of throwing.
        if (inputClosed) { Post(() => StdinError?.Invoke()); return; }
        // The async lambda makes ContinueWith return a nested task. Unwrap lets the next link wait
        // for the write and flush to finish, and a failed write reports StdinError without
        // breaking the chain.
        writes = writes.ContinueWith(async _ =>
        {
            try { await child.Stdin.WriteAsync(data).ConfigureAwait(false); await child.Stdin.FlushAsync().ConfigureAwait(false); }
            catch { Post(() => StdinError?.Invoke()); }
        }, TaskScheduler.Default).Unwrap();
    }

    public void End(byte[]? data = null)
    {
        if (inputClosed) return;
        if (data is not null) Write(data);
        inputClosed = true;
        // Close stdin only after queued writes have completed so the child observes EOF
        // after the delivered prefix.
        writes = writes.ContinueWith(_ =>
        {
            try { child.Stdin.Dispose(); } catch { }
        }, TaskScheduler.Default);
    }

    public void Destroy()
    {
        // Unlike End, queued writes are not awaited; stdin is closed at once on a separate thread.
        inputClosed = true;
        DisposeOffLoop(child.Stdin);
    }

    /// <summary>
    /// A dedicated background thread keeps a blocking pipe close off the caller's thread.
    /// </summary>
    internal static void DisposeOffLoop(Stream stream) => new Thread(() =>
    {
        try { stream.Dispose(); } catch { }
    })
    { IsBackground = true, Name = "prirovia-pipe-close" }.Start();

    public void Kill() => child.Kill();

    public async Task Wait(int timeoutMs)
    {
        // On timeout this throws but does not kill the child; Kill must be called separately.
        if (await Task.WhenAny(exited.Task, Task.Delay(timeoutMs)) != exited.Task)
        {
            throw new InvalidOperationException("private-child-retirement-unconfirmed");
        }
    }
}
