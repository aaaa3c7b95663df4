/*
 * Keeps login-screen input and media in step with the desktop lock state. Lock and unlock events
 * bump a boundary counter, revoke input grants and start or stop a poll timer. Each poll runs one
 * at a time on a chain of tasks. A poll takes a media lease from the coordinator, reads the newest
 * frame and hands it to the configured target, but only while the boundary is unchanged and the
 * target still allows it. Until Configure supplies the two target providers, both return null, so
 * nothing is prepared and polling never starts.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.Kernel;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Host.LoginScreen;

public sealed class HostLoginScreen : IWindowsPrivilegedInput, IDisposable
{
    private readonly WindowsAdminPointerRouter adminPointer;
    private readonly WindowsLoginScreenInputRouter loginInput;
    private readonly WindowsLoginScreenMediaCoordinator? coordinator;
    private readonly Action<string, string>? onMediaDiagnostic;
    private readonly double pollIntervalMs;
    private Func<(string Owner, Func<bool> Allowed)?> loginPrepareTarget = static () => null;
    private Func<KernelLoginScreenTarget?> mediaTarget = static () => null;
    private bool locked;
    private bool disposed;
    /// <summary>
    /// Raised on each lock transition, unlock and retire; a poll captures it first and drops its
    /// lease or frame if it has moved since.
    /// </summary>
    private long boundary;
    private Action? pollTimerCancel;
    /// <summary>
    /// Merges poll requests so at most one poll waits in the chain; it is cleared when that poll
    /// starts, so a request made during a poll queues one more.
    /// </summary>
    private bool pollQueued;
    /// <summary>
    /// Tail of the serial chain. It holds a copy that swallows faults, so one failed step does not
    /// block later ones.
    /// </summary>
    private Task transitionTail = Task.CompletedTask;
    private WindowsLoginScreenMediaLease? mediaLease;
    /// <summary>
    /// Raised each time a new lease is adopted and passed along with every frame from that lease.
    /// </summary>
    private long mediaEpoch;
    private (string Owner, ulong Sequence)? lastFrame;
    private string? lastDiagnostic;
    /// <summary>
    /// Each status category is reported once for the life of the instance.
    /// </summary>
    private readonly HashSet<string> reportedFailures = [];

    public HostLoginScreen(HostLoginScreenOptions options)
    {
        Func<double> clock = options.Clock ?? (() => MonoClock.NowMs);
        this.adminPointer = new(options.AdminPointerAddon ?? (() => null), clock);
        this.loginInput = new(options.LoginScreenInputAddon ?? (() => null), clock, options.OnInputDiagnostic);
        // Without a media addon there is no coordinator, so the timer never starts and polls
        // return at once.
        this.coordinator = options.MediaAddon is null ? null : new(options.MediaAddon);
        this.onMediaDiagnostic = options.OnMediaDiagnostic;
        this.pollIntervalMs = options.PollIntervalMs;
    }

    public void Configure(
        SynchronizationContext loop,
        Func<(string Owner, Func<bool> Allowed)?> loginPrepareTarget,
        Func<KernelLoginScreenTarget?> mediaTarget)
    {
        if (disposed) throw new ObjectDisposedException(nameof(HostLoginScreen));
        this.loginPrepareTarget = loginPrepareTarget;
        this.mediaTarget = mediaTarget;
    }

    public bool Locked => locked;
    internal Task PendingTransition => transitionTail;
    public WindowsAdminPointerRouter AdminPointer => adminPointer;
    public WindowsLoginScreenInputRouter LoginInput => loginInput;
    bool IWindowsPrivilegedInput.LoginScreenLocked => locked;

    Task<JsonNode?> IWindowsPrivilegedInput.SubmitLoginScreen(
        string owner,
        IReadOnlyList<string> command,
        Func<bool> allowed)
    {
        return loginInput.Submit(owner, command, allowed);
    }

    Task<JsonNode?> IWindowsPrivilegedInput.SubmitAdminPointer(
        string owner,
        IReadOnlyList<string> command,
        Func<bool> allowed)
    {
        return adminPointer.Submit(owner, command, allowed);
    }

    void IWindowsPrivilegedInput.Revoke(string owner)
    {
        adminPointer.Revoke(owner);
        loginInput.Revoke(owner);
    }

    /// <summary>
    /// Only a false-to-true change bumps the boundary and revokes every grant; a repeated lock
    /// event keeps the grants but still prepares login input and asks for a poll.
    /// </summary>
    public void OnDesktopLocked()
    {
        if (disposed) return;
        bool lockedTransition = !locked;
        locked = true;
        if (lockedTransition)
        {
            boundary++;
            adminPointer.Revoke();
            loginInput.Revoke();
        }
        if (loginPrepareTarget() is { } login)
            KernelLoop.Forget(SwallowAsync(loginInput.Prepare(login.Owner, login.Allowed)));
        EnsurePolling();
        RequestPoll();
    }

    /// <summary>
    /// Always bumps the boundary, even when already unlocked, and revokes only login-input grants.
    /// Teardown is queued behind any running poll rather than done here.
    /// </summary>
    public void OnDesktopUnlocked()
    {
        if (disposed) return;
        boundary++;
        locked = false;
        loginInput.Revoke();
        StopPolling();
        EnqueueTransition(RestoreAfterUnlock);
    }

    private void EnsurePolling()
    {
        // A non-null cancel action means the timer is already running.
        if (disposed || pollTimerCancel is not null || !locked || coordinator is null || mediaTarget() is null) return;
        pollTimerCancel = KernelLoop.Interval(RequestPoll, pollIntervalMs);
    }

    private void StopPolling()
    {
        pollTimerCancel?.Invoke();
        pollTimerCancel = null;
    }

    private void RequestPoll()
    {
        if (disposed || pollQueued) return;
        pollQueued = true;
        EnqueueTransition(async () =>
        {
            pollQueued = false;
            await PollLoginMedia();
        });
    }

    /// <summary>
    /// The caller gets the raw task, which may fault, while the tail keeps the swallowing copy.
    /// </summary>
    private Task EnqueueTransition(Func<Task> operation)
    {
        Task task = RunAfterPrevious(transitionTail, operation);
        transitionTail = Swallow(task);
        return task;
    }

    /// <summary>
    /// The fields are cleared before Stop, so the lease is never reused even if Stop throws.
    /// </summary>
    private void StopNativeRuntime()
    {
        WindowsLoginScreenMediaLease? lease = mediaLease;
        mediaLease = null;
        lastFrame = null;
        if (lease is not null) coordinator?.Stop(lease);
    }

    private async Task RestoreAfterUnlock()
    {
        StopNativeRuntime();
        // Covers a lock that arrived again before this queued teardown ran.
        if (locked) RequestPoll();
        await Task.CompletedTask;
    }

    private async Task PollLoginMedia()
    {
        if (disposed || coordinator is null) return;
        long expectedBoundary = boundary;
        WindowsLoginScreenMediaLease? started = null;
        try
        {
            if (!locked)
            {
                if (mediaLease is not null) await RestoreAfterUnlock();
                return;
            }
            KernelLoginScreenTarget? target = mediaTarget();
            // With the target gone the timer stops as well; a later lock event can start it again
            // through EnsurePolling.
            if (target is null) { StopNativeRuntime(); StopPolling(); return; }
            if (!target.Ready())
            {
                // The lease is kept, and the next timer tick tries again.
                return;
            }
            if (mediaLease is null)
            {
                started = await coordinator.Start();
                // State may change while Start is awaited. A lease from an outdated boundary is
                // stopped at once and never adopted.
                if (disposed || !locked || boundary != expectedBoundary || !target.Allowed())
                {
                    coordinator.Stop(started);
                    return;
                }
                mediaLease = started;
                mediaEpoch++;
            }
            WindowsLoginScreenMediaLease lease = mediaLease!;
            long epoch = mediaEpoch;
            string? sampleStatus = (await coordinator.WithLatestFrame(lease, async frame =>
            {
                // The sequence test applies only to the same owner. If the last frame was (A, 7),
                // frame 7 from A is skipped, frame 8 is sent, and frame 3 for owner B is sent.
                if (!disposed
                    && boundary == expectedBoundary
                    && target.Ready()
                    && target.Allowed()
                    && (lastFrame?.Owner != target.Owner || frame.Sequence > lastFrame.Value.Sequence))
                {
                    await target.Media.LoginScreenFrame(
                        epoch,
                        frame,
                        () => !disposed && boundary == expectedBoundary && target.Allowed());
                    // Recorded only if still allowed after delivery, so a frame whose delivery
                    // lost permission can be sent again.
                    if (target.Allowed())
                        lastFrame = (target.Owner, frame.Sequence);
                }
                return 0;
            })).Status;
            // For these statuses the lease is dropped, so the next poll starts a new one.
            if (sampleStatus is "closed" or "stale-lease") StopNativeRuntime();
            // Clearing it lets the same detailed failure be reported again after a successful
            // poll.
            lastDiagnostic = null;
        }
        catch (Exception error)
        {
            string diagnostic = MediaDiagnostic(error);
            string status = diagnostic switch
            {
                "bootstrap-unavailable" => "login-media-bootstrap-unavailable",
                "session-kernel-native-command-rejected" => "login-media-native-rejected",
                "kernel-login-frame-timeout" => "login-media-bridge-timeout",
                _ => "login-media-other-failure"
            };
            // The coarse status is reported once per instance. The detailed diagnostic is reported
            // whenever it differs from the last one, except for the two states excluded below.
            if (reportedFailures.Add(status))
                onMediaDiagnostic?.Invoke("login-media-failed", status);
            StopNativeRuntime();
            if (diagnostic is not ("bootstrap-unavailable" or "session-stopped")
                && diagnostic != lastDiagnostic)
                onMediaDiagnostic?.Invoke(
                    "windows-login-screen-media.runtime-failed-closed",
                    diagnostic);
            lastDiagnostic = diagnostic;
        }
    }

    /// <summary>
    /// Passes the message through only if it is a lowercase hyphenated token of up to 120
    /// characters starting with a letter. For example, "kernel-login-frame-timeout" is kept, but
    /// "Timeout after 5s" becomes the generic value.
    /// </summary>
    private static string MediaDiagnostic(Exception error)
    {
        string message = error.Message;
        return System.Text.RegularExpressions.Regex.IsMatch(
            message,
            "^[a-z][a-z0-9-]{0,119}\\z")
            ? message
            : "windows-login-screen-media-failed";
    }

    public void Dispose()
    {
        if (disposed) return;
        // Retire runs before the flag is set, and Close runs after it.
        Retire();
        disposed = true;
        coordinator?.Close();
    }

    /// <summary>
    /// Unlike unlock, this tears down synchronously outside the chain and revokes both routers for
    /// all owners.
    /// </summary>
    public void Retire()
    {
        boundary++;
        locked = false;
        StopPolling();
        StopNativeRuntime();
        adminPointer.Revoke();
        loginInput.Revoke();
    }

    public void Revoke(string owner)
    {
        adminPointer.Revoke(owner);
        loginInput.Revoke(owner);
    }

    private static async Task Swallow(Task task)
    {
        try { await task; } catch { }
    }

    private static async Task SwallowAsync(Task task)
    {
        try { await task; } catch { }
    }

    /// <summary>
    /// Secure targets the login-input router, otherwise the admin pointer. It runs fire-and-forget,
    /// and a failure is reported through the media diagnostic callback.
    /// </summary>
    public void Prepare(string owner, bool secure, Func<bool> allowed)
    {
        if (disposed) return;
        KernelLoop.Forget(RunPrepare());

        async Task RunPrepare()
        {
            try
            {
                if (secure) await loginInput.Prepare(owner, allowed);
                else await adminPointer.Prepare(owner, allowed);
            }
            catch
            {
                onMediaDiagnostic?.Invoke(
                    "desktop-input-prepare-failed",
                    "desktop-input-unavailable");
            }
        }
    }

    public void SessionChanged(
        string owner,
        string state,
        bool controlling,
        bool desktopLocked,
        Func<bool> allowed)
    {
        if (disposed) return;
        // A closed session never triggers a lock; it revokes its owner instead. A controlling
        // session that is preparing is prepared on the secure path when the desktop is locked.
        if (state != "closed" && desktopLocked) OnDesktopLocked();
        else if (locked) RequestPoll();
        if (state == "closed") Revoke(owner);
        else if (state == "preparing" && controlling) Prepare(owner, desktopLocked, allowed);
    }

    /// <summary>
    /// Waits for the previous step and ignores its failure, then runs the operation, whose
    /// exception reaches the caller.
    /// </summary>
    internal static async Task RunAfterPrevious(
        Task previous,
        Func<Task> op)
    {
        try { await previous; } catch { }
        await op();
    }
}
