/*
 * Keeps a Windows Remote-after-restart feature turned on, and drives a line-delimited JSON channel
 * to a host-service enrollment child process. RemoteAfterRestartAutomation reads the service state
 * through the injected Perform delegate. It checks durable attempt markers keyed by account and
 * host, or by delegation for renewals, and asks Perform to "enable" automatically only when that
 * key has no marker. Each view that RemoteAfterRestartViews.View builds is pushed to OnChange. A
 * generation counter and a scope re-check after every await stop late results from landing after
 * Reset or an account/host change. WindowsHostServiceEnrollmentMachine waits for one ready line
 * from the child, then allows one numbered request at a time, and fails every waiter on any
 * timeout, overflow, bad line or unexpected exit.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>Maps one service state to the view shown to the user.</summary>
public static class RemoteAfterRestartViews
{
    public static readonly RemoteAfterRestartView Hidden = new("hidden", null);

    /// <summary>
    /// The checks run in order, so "unsupported" and "signed-out" stay hidden even while busy, and
    /// busy or "loading" wins over every other state. For example, View("disabled", true, false)
    /// gives needs-admin/authorize, while View("disabled", false, false) gives preparing because an
    /// automatic attempt is still expected.
    /// </summary>
    public static RemoteAfterRestartView View(
        string state,
        bool attempted,
        bool busy,
        bool renewing = false)
    {
        if (state is "unsupported" or "signed-out") return Hidden;
        if (busy || state == "loading") return new RemoteAfterRestartView("preparing", null);
        switch (state)
        {
            case "enabled":
                // An enabled service asks for authorization only when a renewal is due and that
                // renewal was already attempted.
                return renewing && attempted
                    ? new RemoteAfterRestartView("expiring", "authorize")
                    : new RemoteAfterRestartView("ready", null);
            case "recovery-required":
                return new RemoteAfterRestartView("recovery", "repair");
            case "disabled":
                return attempted
                    ? new RemoteAfterRestartView("needs-admin", "authorize")
                    : new RemoteAfterRestartView("preparing", null);
            // Covers "unavailable" and any unrecognised state. Renewing and already attempted
            // gives needs-admin/authorize. Renewing but not yet attempted gives preparing.
            // Otherwise the result is unavailable/retry.
            default:
                return renewing && attempted
                    ? new RemoteAfterRestartView("needs-admin", "authorize")
                    : renewing
                        ? new RemoteAfterRestartView("preparing", null)
                        : new RemoteAfterRestartView("unavailable", "retry");
        }
    }
}

/// <summary>
/// ExpiresAtMs is compared in Renewal against Unix time in milliseconds.
/// </summary>
public sealed record RemoteAfterRestartCertificate(string DelegationId, double ExpiresAtMs);

/// <summary>Host wiring without DI: storage path, owner, perform, clock, and event.</summary>
public sealed class RemoteAfterRestartAutomationOptions
{
    public required string UserDataPath { get; init; }
    /// <summary>
    /// Returns null when signed out. It is called again after each await to detect a changed
    /// account or host.
    /// </summary>
    public required Func<(string AccountId, string HostIdentity)?> Scope { get; init; }
    /// <summary>
    /// Receives "read" or "enable" and returns a state string; Execute treats any exception as
    /// "unavailable".
    /// </summary>
    public required Func<string, Task<string>> Perform { get; init; }
    /// <summary>
    /// Optional; Certificate() turns a missing delegate or a thrown exception into null, which
    /// means no renewal.
    /// </summary>
    public Func<string, string, RemoteAfterRestartCertificate>? Certificate { get; init; }
    public Action<RemoteAfterRestartView>? OnChange { get; init; }
    public Func<DateTimeOffset>? Now { get; init; }
}

/// <summary>
/// In-memory state for keeping Windows Remote enabled after restart, with durable attempt markers.
/// One explicit Authorize request may repair a remembered account/host scope.
/// </summary>
public sealed class RemoteAfterRestartAutomation
{
    private readonly RemoteAfterRestartAutomationOptions options;
    /// <summary>
    /// Holds the last state string returned by Perform, or "loading"/"signed-out".
    /// </summary>
    private string state = "loading";
    private bool attempted;
    private bool busy;
    private bool renewing;
    /// <summary>
    /// The in-flight Execute task that Run hands to concurrent callers.
    /// </summary>
    private Task<RemoteAfterRestartView>? running;
    /// <summary>
    /// Bumped by Reset; Execute compares it with its starting value after each await.
    /// </summary>
    private int generation;
    private RemoteAfterRestartView current = RemoteAfterRestartViews.View("loading", false, false);

    public RemoteAfterRestartAutomation(RemoteAfterRestartAutomationOptions options)
    {
        this.options = options;
    }

    public RemoteAfterRestartView View() => current;

    /// <summary>Account/host edges return to loading until the service that scope selects is read.</summary>
    public void Reset()
    {
        // A run already in flight sees the changed generation at its next check and publishes
        // without adopting its result.
        generation++;
        state = "loading";
        attempted = false;
        renewing = false;
        Publish();
    }

    /// <summary>
    /// Automatic pass: it enables only if no attempt marker exists for the current key.
    /// </summary>
    public Task<RemoteAfterRestartView> Reconcile() => Run(false);

    /// <summary>
    /// Explicit pass: the enable step is allowed even when a marker already exists.
    /// </summary>
    public Task<RemoteAfterRestartView> Authorize() => Run(true);

    private DateTimeOffset Now() => options.Now?.Invoke() ?? DateTimeOffset.UtcNow;

    private RemoteAfterRestartCertificate? Certificate((string AccountId, string HostIdentity) scope)
    {
        try { return options.Certificate?.Invoke(scope.AccountId, scope.HostIdentity); }
        catch { return null; }
    }

    /// <summary>
    /// Thirty days is 2,592,000,000 ms. An enabled service whose certificate expires in 10 days is
    /// due for renewal. An unavailable service counts only once remaining has reached zero or
    /// below.
    /// </summary>
    private bool Renewal(string serviceState, RemoteAfterRestartCertificate? certificate)
    {
        if (certificate is null) return false;
        double remaining = certificate.ExpiresAtMs - Now().ToUnixTimeMilliseconds();
        return (serviceState == "enabled" && remaining <= 30 * 24 * 60 * 60 * 1000.0) ||
            (serviceState == "unavailable" && remaining <= 0);
    }

    /// <summary>
    /// A call made while a run is in flight gets that run's task. So Authorize during a Reconcile
    /// receives the Reconcile result, without the explicit flag.
    /// </summary>
    private Task<RemoteAfterRestartView> Run(bool explicitAction)
    {
        Task<RemoteAfterRestartView>? current = running;
        if (current is not null && !current.IsCompleted) return running!;
        Task<RemoteAfterRestartView> task = Guarded(explicitAction);
        // If Guarded finished synchronously, its finally has already cleared running, so a
        // completed task is not stored.
        running = task.IsCompleted ? null : task;
        return task;
    }

    private async Task<RemoteAfterRestartView> Guarded(bool explicitAction)
    {
        try { return await Execute(explicitAction); }
        finally { running = null; }
    }

    private async Task<RemoteAfterRestartView> Execute(bool explicitAction)
    {
        // Captures the generation so that results from before a Reset can be recognised and
        // discarded.
        int started = generation;
        try
        {
            (string AccountId, string HostIdentity)? owner = options.Scope();
            if (owner is null) { state = "signed-out"; busy = false; return Publish(); }
            string key = RemoteAfterRestartMarkers.Scope(owner.Value.AccountId, owner.Value.HostIdentity);
            var attempts = RemoteAfterRestartMarkers.Read(options.UserDataPath);
            // Unreadable markers (null) count as attempted, so only Authorize will try to enable
            // in that case.
            attempted = attempts is null || attempts.Any(attempt => attempt.Scope == key);
            busy = true;
            Publish();
            string action;
            try { action = await options.Perform("read"); }
            catch { action = "unavailable"; }
            // Publishes without storing the read result when Reset ran or the account/host changed
            // during the read.
            if (started != generation || !SameScope(owner.Value)) return Publish();
            RemoteAfterRestartCertificate? certificate = Certificate(owner.Value);
            renewing = Renewal(action, certificate);
            if (renewing)
            {
                // A renewal uses its own key that includes the delegation id, so each delegation
                // gets one automatic attempt even if the base scope was tried before.
                key = RemoteAfterRestartMarkers.RenewalScope(
                    owner.Value.AccountId,
                    owner.Value.HostIdentity,
                    certificate!.DelegationId);
                attempted = attempts is null || attempts.Any(attempt => attempt.Scope == key);
            }
            // Enabling is considered only for disabled, recovery-required or renewal-due states.
            // Automatic runs also need the key to be unattempted.
            if ((action == "disabled" || action == "recovery-required" || renewing) && (explicitAction || !attempted))
            {
                try
                {
                    // Writing "attempting" before calling enable means a run interrupted during
                    // enable is still seen as attempted on the next read.
                    RemoteAfterRestartMarkers.Write(
                        options.UserDataPath,
                        new RemoteAfterRestartAttempt(key, JsDate.ToIsoString(Now().ToUnixTimeMilliseconds()), "attempting"));
                }
                catch
                {
                    // If the marker cannot be written, an automatic run stops and reports the read
                    // state rather than enabling without a record. An explicit run goes ahead
                    // anyway.
                    if (!explicitAction)
                    {
                        attempted = true;
                        state = action;
                        busy = false;
                        return Publish();
                    }
                }
                attempted = true;
                try { action = await options.Perform("enable"); }
                catch { action = "unavailable"; }
                try
                {
                    // Records the outcome under the same key; a write failure leaves the Perform
                    // result in effect.
                    RemoteAfterRestartMarkers.Write(
                        options.UserDataPath,
                        new RemoteAfterRestartAttempt(
                            key,
                            JsDate.ToIsoString(Now().ToUnixTimeMilliseconds()),
                            action == "enabled" ? "enabled" : "not-enabled"));
                }
                catch { /* Feature result remains authoritative. */ }
                if (started != generation || !SameScope(owner.Value)) return Publish();
                if (renewing)
                {
                    // A failed renewal re-reads the service so that the published state reflects
                    // its actual condition, not the enable result.
                    if (action != "enabled")
                    {
                        try { action = await options.Perform("read"); }
                        catch { action = "unavailable"; }
                        if (started != generation || !SameScope(owner.Value)) return Publish();
                    }
                    // Re-reads the certificate so that a successful renewal with a later expiry
                    // clears the renewing flag.
                    renewing = Renewal(action, Certificate(owner.Value));
                }
            }
            state = action;
            busy = false;
            return Publish();
        }
        finally
        {
            // Also resets busy when Scope, marker reading or Perform setup throws; that exception
            // propagates to the caller without a publish.
            busy = false;
        }
    }

    private bool SameScope((string AccountId, string HostIdentity) scope)
    {
        (string AccountId, string HostIdentity)? current = options.Scope();
        return current is not null && current.Value.AccountId == scope.AccountId &&
            current.Value.HostIdentity == scope.HostIdentity;
    }

    /// <summary>
    /// OnChange fires only when the new view differs, by !=, from the last one; exceptions from the
    /// listener are swallowed.
    /// </summary>
    private RemoteAfterRestartView Publish()
    {
        RemoteAfterRestartView next = RemoteAfterRestartViews.View(state, attempted, busy, renewing);
        bool changed = next != current;
        current = next;
        if (changed) { try { options.OnChange?.Invoke(next); } catch { } }
        return next;
    }
}

/// <summary>
/// Line-delimited JSON channel to a private host-service enrollment child process.
/// One sequenced request is outstanding at a time.
/// </summary>
public sealed partial class WindowsHostServiceEnrollmentMachine
{
    private readonly PrivateChildEvents child;
    private readonly Task ready;
    private bool failed;
    private bool closing;
    private Task? closed;
    private int sequence;
    /// <summary>
    /// Sequence and completion callbacks for the single outstanding request; null when none is
    /// waiting.
    /// </summary>
    private (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? pending;

    /// <summary>
    /// Lowercase hex in 8-4-4-4-12 groups; \z rejects a trailing newline that $ would accept.
    /// </summary>
    [GeneratedRegex("^[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}\\z")]
    private static partial Regex BuildId();

    private static InvalidOperationException Failure() =>
        new("host-service-enrollment-machine-unavailable");

    public WindowsHostServiceEnrollmentMachine(
        string executable,
        string buildId,
        Func<IPrivateChild>? launch = null)
    {
        if (!BuildId().IsMatch(buildId)) throw Failure();
        IPrivateChild target = launch is null
            ? new ProcessPrivateChild(executable, ["host-service-enrollment-client", buildId])
            : launch();
        child = new PrivateChildEvents(target);
        // Continuations run asynchronously, so awaiters of ready do not run inline inside the
        // stdout handler.
        var admittedSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool admitted = false;
        byte[] buffer = [];
        Action? timer = null;
        // The handle returned here is invoked on admission and on every failure path, including
        // inside the callback itself. The child has 95000 ms to send its ready line.
        timer = KernelLoop.Timeout(() =>
        {
            timer?.Invoke();
            failed = true;
            admittedSignal.TrySetException(Failure());
            (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? waiting = pending;
            pending = null;
            waiting?.Fail(Failure());
            child.End(null);
        }, 95000);
        child.Stdout = chunk =>
        {
            if (failed) return;
            byte[] merged = [.. buffer, .. chunk];
            buffer = merged;
            // The limit is checked on the merged buffer before splitting, so 8192 bytes arriving
            // in one chunk fail even if they hold complete lines.
            if (buffer.Length > 8192)
            {
                timer?.Invoke();
                failed = true;
                admittedSignal.TrySetException(Failure());
                (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? overflowWaiting = pending;
                pending = null;
                overflowWaiting?.Fail(Failure());
                child.End(null);
                return;
            }
            int index;
            // Splits on byte 10 ('\n'); bytes after the last newline stay buffered for the next
            // chunk.
            while ((index = Array.IndexOf(buffer, (byte)10)) >= 0)
            {
                byte[] raw = buffer[..index];
                buffer = buffer[(index + 1)..];
                try
                {
                    JsonNode? value = JsJson.Parse(Encoding.UTF8.GetString(raw));
                    if (!admitted)
                    {
                        // The first line must be an object with exactly one member, type equal to
                        // the ready marker; anything else fails the machine.
                        if (value is not JsonObject message || message.Count != 1 ||
                            !HostJs.Is(message["type"], "prirovia.host-service-machine-ready"))
                            throw Failure();
                        admitted = true;
                        timer?.Invoke();
                        admittedSignal.TrySetResult();
                        continue;
                    }
                    (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? waiting = pending;
                    // A line is accepted only while a request is pending, with the install type
                    // and a sequence equal to that request's number.
                    if (waiting is not { } current || value is not JsonObject response ||
                        !HostJs.Is(response["type"], "prirovia.host-service-install") ||
                        JsJson.Num(response["sequence"]) != current.Sequence)
                        throw Failure();
                    pending = null;
                    current.Finish(response);
                }
                catch
                {
                    timer?.Invoke();
                    failed = true;
                    admittedSignal.TrySetException(Failure());
                    (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? waiting = pending;
                    pending = null;
                    waiting?.Fail(Failure());
                    child.End(null);
                    return;
                }
            }
        };
        child.Stderr = _ => { };
        child.StdinError = () =>
        {
            timer?.Invoke();
            failed = true;
            admittedSignal.TrySetException(Failure());
            (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? waiting = pending;
            pending = null;
            waiting?.Fail(Failure());
            child.End(null);
        };
        child.Exit = (code) =>
        {
            timer?.Invoke();
            // An exit counts as clean only with code 0 after Close, after admission, with no
            // pending request and no partial line.
            if (code != 0 || !closing || pending is not null || buffer.Length != 0 || !admitted)
            {
                timer?.Invoke();
                failed = true;
                admittedSignal.TrySetException(Failure());
                (int Sequence, Action<JsonNode?> Finish, Action<Exception> Fail)? waiting = pending;
                pending = null;
                waiting?.Fail(Failure());
                child.End(null);
            }
        };
        ready = admittedSignal.Task;
        KernelLoop.Forget(ready);
    }

    public async Task<JsonNode?> Request(string text)
    {
        // Requests must be a single line of at most 7000 UTF-8 bytes, which keeps the child's
        // replies framed by newline.
        if (Encoding.UTF8.GetByteCount(text) > 7000 || text.Contains('\r') || text.Contains('\n'))
            throw Failure();
        // Parsed before awaiting ready; a non-object parses to null, so the sequence check below
        // rejects it.
        JsonObject? request = JsJson.Parse(text) as JsonObject;
        await ready;
        // Sequences must run 1, 2, 3… with no gaps. After the 64th request, every further request
        // is rejected.
        if (failed || closing || pending is not null ||
            JsJson.Num(request?["sequence"]) != sequence + 1 || sequence >= 64)
            throw Failure();
        int current = ++sequence;
        var reply = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action? timer = null;
        // Each request has 25000 ms to receive its reply before the machine fails as a whole.
        timer = KernelLoop.Timeout(() =>
        {
            failed = true;
            pending = null;
            child.End(null);
            reply.TrySetException(Failure());
        }, 25000);
        // Finish and Fail both invoke the timeout handle before completing the reply, so a late
        // timeout cannot override a settled result.
        pending = (
            current,
            value => { timer?.Invoke(); reply.TrySetResult(value); },
            error => { timer?.Invoke(); reply.TrySetException(error); });
        child.Write(Encoding.UTF8.GetBytes(text + "\n"));
        return await reply.Task;
    }

    /// <summary>
    /// The first call starts the shutdown and later calls share the same task.
    /// </summary>
    public Task Close() => closed ??= Run();

    private async Task Run()
    {
        closing = true;
        child.End(null);
        // Waits up to 8000 for the child after its input is ended. Close then throws if the
        // channel failed, a request was still pending, or the exit code was non-zero.
        await child.Wait(8000);
        if (failed || pending is not null || child.ExitCode != 0) throw Failure();
    }
}

/// <summary>
/// The required members must be set in an object initializer. Platform defaults to "win32"; the
/// optional delegates default to null and RenewWithinMs to zero.
/// </summary>
public sealed class WindowsHostServiceEnrollmentOptions
{
    public required bool Packaged { get; init; }
    public required string ResourcesPath { get; init; }
    public required string UserData { get; init; }
    public required JsonObject Identity { get; init; }
    public required string AccountId { get; init; }
    public required string SignalOrigin { get; init; }
    public required Func<JsonObject, JsonObject, Task<JsonObject>> Register { get; init; }
    public required Func<JsonObject, JsonObject, Task> Cancel { get; init; }
    public required Func<string, string> Sign { get; init; }
    public required Func<bool> IsCurrent { get; init; }
    public string Platform { get; init; } = "win32";
    public Func<string, string, Task<string>>? RunQuery { get; init; }
    public Func<string, string, WindowsHostServiceEnrollmentMachine>? CreateMachine { get; init; }
    public Func<double>? Clock { get; init; }
    public Func<int, Task>? Wait { get; init; }
    public double RenewWithinMs { get; init; }
}
