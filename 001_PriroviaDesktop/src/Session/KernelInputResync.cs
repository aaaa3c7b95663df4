namespace Prirovia.Desktop.Session;

/// <summary>
/// Runs the release of held input once when an ordered input is refused;
/// further refusals while a release is in flight are absorbed by it.
/// </summary>
public sealed class KernelInputResync
{
    // Input kinds whose refusal may leave state held on the host.
    public static readonly IReadOnlySet<string> OrderedInputKinds =
        new HashSet<string>(["text", "physical-key", "shortcut", "pointer-button"], StringComparer.Ordinal);

    readonly Func<Task> release;
    readonly object gate = new();
    object? pending;
    int sent;

    // The latest release run; already completed while none has started.
    Task settled = Task.CompletedTask;

    public KernelInputResync(Func<Task> release)
    {
        this.release = release;
    }

    public int Releases
    {
        get { lock (gate) return sent; }
    }

    public void Refused(string kind)
    {
        lock (gate)
        {
            // While a release is pending, further refusals neither count nor start another one.
            if (!OrderedInputKinds.Contains(kind) || pending != null) return;
            sent++;
            var token = new object();
            pending = token;
            // Settle is invoked while the lock is held but runs release outside it, since its
            // first await happens after release returns.
            settled = Settle(token);
        }
    }

    async Task Settle(object token)
    {
        Task? running;
        // A release that throws synchronously, or whose task faults, still ends the pending state.
        try { running = release(); }
        catch { running = null; }
        try
        {
            if (running != null) await running;
        }
        catch { }
        // Yields so pending clears only after the current continuation completes, not inline
        // within the release's completion.
        await Task.Yield();
        lock (gate)
        {
            // The token check makes only the run that set pending clear it.
            if (ReferenceEquals(pending, token)) pending = null;
        }
    }

    internal Task Settled
    {
        get { lock (gate) return settled; }
    }
}
