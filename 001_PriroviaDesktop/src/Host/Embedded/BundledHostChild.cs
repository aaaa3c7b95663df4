/*
 * Wraps a launched host process so its exit can be observed. A background thread blocks until the
 * process ends, reads its exit code, and hands Closed to the owner's post delegate. Closed records
 * the code and runs every queued close callback once. A callback registered after that is not
 * queued; it is posted with the stored code instead.
 */
namespace Prirovia.Desktop.Host.Embedded;

using System.IO.Pipes;

/// <summary>
/// Main-side owner of a packaged host process. Native exit observation stays on
/// its own thread; lifecycle callbacks are marshalled onto the owner thread.
/// </summary>
public sealed class BundledHostChild: IObservedHostChild, IShutdownHostChild
{
    public Prirovia.Desktop.Host.Native.CrtStdioProcess Process { get; }
    public int? Pid => Process.ProcessId;
    /// <summary>
    /// Slot 0 of the inherited stdio table is the child's stdin; the value is null when that slot
    /// has no pipe.
    /// </summary>
    public Stream? Stdin =>
        Process.Pipes.TryGetValue(0, out var pipe) ? pipe : null;
    readonly System.Action<System.Action> post;
    readonly List<System.Action<int?>> closes = new();
    readonly List<System.Action<int?, string?>> shutdownCloses = new();

    bool closed;
    int? code;

    public BundledHostChild(Prirovia.Desktop.Host.Native.CrtStdioProcess process, System.Action<System.Action> post)
    {
        Process = process;
        this.post = post;
        new Thread(() =>
        {
            Prirovia.Desktop.Processes.ProcessHandles.WaitExit(process.Process, -1);
            var exit = Prirovia.Desktop.Processes.ProcessHandles.ExitCode(process.Process);
            post(() => this.Closed(exit));
        }) { IsBackground = true, Name = "prirovia-host-child-wait" }.Start();
    }

    void Closed(int? exit)
    {
        // Guards against a second delivery, so each callback runs at most once.
        if (this.closed) return;
        this.closed = true;
        this.code = exit;
        foreach (var callback in this.closes.ToArray()) callback(exit);
        foreach (var callback in this.shutdownCloses.ToArray()) callback(exit, null);
        this.closes.Clear();
        this.shutdownCloses.Clear();
    }

    public void OnceError(System.Action callback) { }

    public void OnceClose(System.Action<int?> callback)
    {
        if (this.closed) this.post(() => callback(this.code));
        else this.closes.Add(callback);
    }

    void IShutdownHostChild.OnceClose(System.Action<int?, string?> callback)
    {
        if (this.closed) this.post(() => callback(this.code, null));
        else this.shutdownCloses.Add(callback);
    }
}
