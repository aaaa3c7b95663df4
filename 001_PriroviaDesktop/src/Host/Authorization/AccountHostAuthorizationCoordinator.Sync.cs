/*
 * Keeps a host's pending account authorization requests in step with the account service. Each
 * sync fetches requests by long wait or by poll, decides the ones it can through the store, and
 * sends queued resolutions back until the service echoes them. Start runs a first sync and then
 * chains timer ticks through Schedule, and Stop ends the loop. A generation counter that both of
 * them bump lets every await drop work that has gone stale. The outbox, the shared in-flight sync
 * task and the long-wait token are shared by timer ticks, QueueDecision and the sync body, and
 * concurrent SyncOnce calls for one generation join a single sync.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public sealed class AccountHostAuthorizationCoordinatorOptions
{
    /// <summary>
    /// Delay between syncs unless the last sync ended ready for another long wait. Null means
    /// DefaultSyncIntervalMs, and the constructor accepts only safe integers from 500 to 30000.
    /// </summary>
    public double? IntervalMs { get; init; }
    /// <summary>
    /// Length of the long wait for pending requests. A value of 0 turns long waits off so every
    /// sync polls, and the constructor accepts safe integers up to 25000.
    /// </summary>
    public double EventWaitMs { get; init; }
    public Action<string, string?>? DiagnosticSink { get; init; }
    public Func<string, Task>? OnHostBindingInvalidated { get; init; }
    /// <summary>
    /// Awaited once per sync before any fetched request is decided, and only when at least one
    /// request came back.
    /// </summary>
    public Func<Task>? RefreshSameAccountAuthority { get; init; }
    /// <summary>
    /// A result of true lets a request through without the local user, and false rejects it. Null,
    /// or no callback at all, leaves the request to existing relationships or to the user.
    /// </summary>
    public Func<JsonObject, bool?>? AuthorizeSameAccountRequest { get; init; }
    /// <summary>
    /// Takes a callback and a delay in ms, arms a timer and returns the action that cancels it.
    /// KernelLoop.Timeout is used when this is null.
    /// </summary>
    public Func<Action, double, Action>? SetTimer { get; init; }
    public Func<double>? Now { get; init; }
}

public sealed class AccountHostAuthorizationCoordinator
{
    public const double DefaultSyncIntervalMs = 1500;
    public const double MinSyncIntervalMs = 500;
    public const double MaxSyncIntervalMs = 30000;

    private readonly IAccountHostAuthenticatedClient authenticatedClient;
    private readonly AccountHostAuthorizationStore store;
    private readonly AccountHostAuthorizationCoordinatorOptions options;
    private readonly double intervalMs;
    /// <summary>
    /// Resolutions waiting to reach the service, keyed by request id in insertion order. An entry
    /// leaves only after the service echoes it back, so a failed send is retried by the next sync.
    /// </summary>
    private readonly OrderedDictionary<string, JsonObject> outbox = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancel action of the armed timer. It is null while no timer is armed, which Schedule uses to
    /// keep at most one.
    /// </summary>
    private Action? timer;
    /// <summary>
    /// The running sync and its generation, so SyncOnce calls for that generation join it instead
    /// of starting another.
    /// </summary>
    private (int Generation, Task Promise)? syncState;
    private bool running;
    /// <summary>
    /// Bumped by Start and Stop. Work that captured an older value sees IsCurrent false at its next
    /// check and quits without touching state.
    /// </summary>
    private int generation;
    private string? lastSyncAt;
    private string? lastErrorCode;
    /// <summary>
    /// Set once the binding callback has run for a current sync and never cleared, so the callback
    /// runs at most once per coordinator.
    /// </summary>
    private bool bindingInvalidationHandled;
    private CancellationTokenSource? pendingWait;
    /// <summary>
    /// Set by a sync that ended with event wait supported and nothing left for the user. Schedule
    /// then arms the next tick with no delay.
    /// </summary>
    private bool continueEventWait;

    public AccountHostAuthorizationCoordinator(
        IAccountHostAuthenticatedClient authenticatedClient,
        AccountHostAuthorizationStore store,
        AccountHostAuthorizationCoordinatorOptions? options = null)
    {
        this.authenticatedClient = authenticatedClient;
        this.store = store;
        this.options = options ?? new AccountHostAuthorizationCoordinatorOptions();
        var interval = this.options.IntervalMs ?? DefaultSyncIntervalMs;
        // Both bounds are inclusive: 500 and 30000 pass, while 499 or 1500.5 throw.
        if (JsJson.IsSafeInteger(interval) is false || interval is < MinSyncIntervalMs or > MaxSyncIntervalMs)
            throw new InvalidOperationException("Invalid account Host authorization sync interval.");
        intervalMs = interval;
        if (JsJson.IsSafeInteger(this.options.EventWaitMs) is false || this.options.EventWaitMs is < 0 or > 25000)
            throw new InvalidOperationException("Invalid account Host authorization event wait.");
    }

    private static string ErrorCode(Exception error)
        => error is Prirovia.Desktop.Protocol.ContractException contract
            ? contract.Code
            : "account-host-authorization-sync-failed";

    /// <summary>
    /// Turns a store Decide result into the resolution body that is sent to the service and
    /// compared with its reply. sessionGrant is null when the decision carried no grant.
    /// </summary>
    public static JsonObject ResolutionFromDecision(JsonObject result)
    {
        var decision = (JsonObject)result["decision"]!;
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["requestId"] = JsJson.Str(decision["requestId"]),
            ["state"] = "decided",
            ["decision"] = decision.DeepClone(),
            ["sessionGrant"] = result["sessionGrant"]?.DeepClone(),
            ["updatedAt"] = JsJson.Str(decision["decidedAt"])
        };
    }

    public Task Start()
    {
        // A second Start adds no timer chain; it only runs or joins a sync of the current
        // generation.
        if (running)
            return SyncOnce(generation);
        running = true;
        var current = ++generation;
        Diagnostic("authorization-started");
        var initial = SyncOnce(current);
        // The loop starts only after the first sync settles, whether it failed or not, and the
        // caller still receives that first task and its error.
        KernelLoop.Forget(Continue());
        return initial;

        async Task Continue()
        {
            try
            {
                await initial;
            }
            catch (Exception)
            {
            }

            Schedule(current);
        }
    }

    public void Stop()
    {
        if (running)
            Diagnostic("authorization-stopped");
        running = false;
        // Bumping the generation makes every in-flight sync, tick and callback stale.
        generation++;
        pendingWait?.Cancel();
        pendingWait = null;
        continueEventWait = false;
        timer?.Invoke();
        timer = null;
    }

    public void QueueDecision(JsonObject result)
    {
        var resolution = ResolutionFromDecision(result);
        var requestId = JsJson.Str(resolution["requestId"])!;
        // Queuing an identical resolution again does nothing, but a different one for the same
        // request id throws.
        if (outbox.TryGetValue(requestId, out var existing)
            && JsJson.Stringify(existing) != JsJson.Stringify(resolution))
            throw new InvalidOperationException("Account Host authorization decision outbox conflict.");
        outbox[requestId] = resolution;
        // Ending the long wait lets a sync in progress reach its outbox loop now rather than when
        // the wait runs out.
        pendingWait?.Cancel();
        if (running)
            KernelLoop.Forget(SwallowAsync(SyncOnce()));
    }

    private static async Task SwallowAsync(Task task)
    {
        try { await task; }
        catch (Exception) { }
    }

    public Task SyncOnce() => SyncOnce(generation);

    public Task SyncOnce(int forGeneration)
    {
        if (!IsCurrent(forGeneration))
            return Task.CompletedTask;
        // Joining callers receive the bare sync task, so only the first caller's task does the
        // bookkeeping in Finish.
        if (syncState is { Generation: var state } && state == forGeneration)
            return syncState.Value.Promise;
        // The task is recorded before PerformSync starts, so any reentrant SyncOnce call during
        // PerformSync's synchronous first steps, for example from the diagnostic sink, joins it.
        var starter = new Task<Task>(() => PerformSync(forGeneration));
        var promise = starter.Unwrap();
        syncState = (forGeneration, promise);
        starter.RunSynchronously();
        return Finish();

        async Task Finish()
        {
            try
            {
                await promise;
                if (IsCurrent(forGeneration))
                {
                    lastSyncAt = JsDate.ToIsoString(options.Now?.Invoke()
                        ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    lastErrorCode = null;
                }
            }
            catch (Exception error)
            {
                // The failure of a stale sync ends here and is not rethrown.
                if (!IsCurrent(forGeneration))
                    return;
                var code = ErrorCode(error);
                // After a failure, the next tick waits the full interval instead of starting a new
                // long wait at once.
                continueEventWait = false;
                lastErrorCode = code;
                Diagnostic("authorization-sync-failed", code is "account-host-not-bound" ? "account-host-not-bound" : "authorization-sync-failed");
                if (code == "account-host-not-bound" && !bindingInvalidationHandled)
                {
                    if (options.OnHostBindingInvalidated is not null)
                        await options.OnHostBindingInvalidated(code);
                    // If Stop or a new Start came during the callback, the failure is dropped and
                    // the flag stays unset.
                    if (!IsCurrent(forGeneration))
                        return;
                    bindingInvalidationHandled = true;
                }
                throw;
            }
            finally
            {
                // Clears only its own entry, because after Stop and Start a newer sync may already
                // be stored here.
                if (syncState?.Promise == promise)
                    syncState = null;
            }
        }
    }

    public AccountHostAuthorizationCoordinatorStatus Status()
        => new(running, outbox.Count, lastSyncAt, lastErrorCode);

    private async Task PerformSync(int forGeneration)
    {
        // Cleared first so that a sync failing part way leaves no zero-delay reschedule behind.
        continueEventWait = false;
        Diagnostic("authorization-client-started");
        var client = await authenticatedClient.Client();
        if (!IsCurrent(forGeneration))
            return;
        Diagnostic("authorization-client-ready");
        Diagnostic("authorization-poll-started");
        var eventWaitSupported = false;
        JsonArray pending;
        // The long wait is skipped while resolutions are queued, so this sync sends them without
        // delay.
        if (options.EventWaitMs > 0 && outbox.Count == 0)
        {
            var waiting = new CancellationTokenSource();
            pendingWait = waiting;
            try
            {
                var result = await client.WaitPendingAccountHostAuthorizations(
                    (int)options.EventWaitMs, waiting.Token);
                pending = result.Requests;
                eventWaitSupported = result.EventWaitSupported;
            }
            catch (Exception) when (waiting.IsCancellationRequested)
            {
                pending = new JsonArray();
            }
            finally
            {
                if (ReferenceEquals(pendingWait, waiting))
                    pendingWait = null;
            }
        }
        else
        {
            pending = await client.PollPendingAccountHostAuthorizations();
        }
        if (!IsCurrent(forGeneration))
            return;
        Diagnostic(pending.Count > 0 ? "authorization-pending" : "authorization-poll-empty");
        if (pending.Count > 0)
        {
            Diagnostic("authorization-refresh-started");
            if (options.RefreshSameAccountAuthority is not null)
                await options.RefreshSameAccountAuthority();
            if (!IsCurrent(forGeneration))
                return;
            Diagnostic("authorization-refresh-ready");
        }
        foreach (var request in pending.ToList())
        {
            await SubmitPending((JsonObject)request!, forGeneration);
            if (!IsCurrent(forGeneration))
                return;
        }
        // A request counts as unresolved when no resolution for it is queued after the automatic
        // decisions, meaning it still waits for the local user.
        var unresolved = pending.Any(request =>
            !outbox.ContainsKey(JsJson.Str(request?["requestId"]) ?? ""));

        while (outbox.Count > 0)
        {
            // The outbox is drained oldest first. A throw leaves the current entry and the rest
            // for the next sync.
            var (requestId, resolution) = outbox.GetAt(0);
            Diagnostic("authorization-submit-started");
            var result = await client.DecideAccountHostAuthorization(requestId, resolution);
            if (!IsCurrent(forGeneration))
                return;
            // The reply must be decided and must serialize identically to the resolution sent;
            // otherwise the sync fails and the entry stays queued.
            if (JsJson.Str(result["state"]) != "decided"
                || JsJson.Stringify(result) != JsJson.Stringify(resolution))
                throw new InvalidOperationException("Account Host authorization service changed the local decision.");
            outbox.Remove(requestId);
            Diagnostic("authorization-submit-ready");
        }
        // Example: with EventWaitMs 20000, a service that supports event wait, and every fetched
        // request decided here, the next tick starts a new wait at once. If one request is left
        // for the user, the next tick waits intervalMs, which is 1500 by default.
        continueEventWait = eventWaitSupported && !unresolved;
    }

    private async Task SubmitPending(JsonObject request, int forGeneration)
    {
        try
        {
            if (!IsCurrent(forGeneration))
                return;
            // Store.Submit validates the request and throws for one already decided. Only that
            // case is swallowed below; other errors fail the sync.
            store.Submit(request);
            var requester = (JsonObject)request["controllerIdentity"]!;
            var relationship = store.FindEffectiveRelationship(
                JsJson.Str(request["account"]!["accountId"])!,
                JsJson.Str(requester["deviceId"])!,
                JsJson.Str(requester["publicKeyFingerprintSha256"])!);
            var sameAccountAuthorized = options.AuthorizeSameAccountRequest?.Invoke(request);
            string decision;
            if (sameAccountAuthorized is false)
            {
                decision = "reject";
            }
            else if (relationship is not null)
            {
                var mode = JsJson.Str(relationship["mode"]);
                // A view-only relationship is checked for visual.view alone, whatever capabilities
                // the request lists. Any other mode must cover every requested capability.
                var requestedIds = mode == "view-only"
                    ? new[] { "visual.view" }
                    : ((JsonArray)request["requestedCapabilities"]!)
                        .Select(item => JsJson.Str(item)!)
                        .ToArray();
                if (requestedIds.Any(capability =>
                    !AccountHostAuthorizationHostProtocol.Includes(relationship["capabilities"], capability)))
                {
                    // A control relationship that lacks a requested capability is widened to
                    // always-allow only for a same-account request; otherwise the request waits
                    // for the user.
                    if (mode == "control" && sameAccountAuthorized is true)
                        decision = "always-allow";
                    else
                        return;
                }
                else
                {
                    decision = mode == "view-only"
                        ? "view-only"
                        : sameAccountAuthorized is true ? "always-allow" : "allow-once";
                }
            }
            else if (sameAccountAuthorized is true)
            {
                decision = "always-allow";
            }
            else
            {
                // With no relationship and no same-account approval, the request stays pending in
                // the store for the local user.
                return;
            }

            // The isCurrent callback asks AuthorizeSameAccountRequest again just before the store
            // commits. If a same-account approval was withdrawn meanwhile, Decide throws
            // account-host-decision-superseded and this sync fails. Renewal, which keeps the
            // relationship's id and creation time, applies only to a same-account always-allow
            // over a control relationship.
            var result = await store.Decide(
                JsJson.Str(request["requestId"])!,
                decision,
                null,
                () => IsCurrent(forGeneration) && (sameAccountAuthorized is not true
                    || options.AuthorizeSameAccountRequest?.Invoke(request) is true),
                decision is "always-allow" && sameAccountAuthorized is true
                    && JsJson.Str(relationship?["mode"]) == "control");
            if (!IsCurrent(forGeneration))
                return;
            Diagnostic("authorization-decision-ready");
            // The decision is queued rather than sent here; this sync's outbox loop sends it after
            // all fetched requests are handled.
            QueueDecision(result);
        }
        catch (AccountHostAuthorizationStoreException exception)
            when (exception.Code == "account-host-request-already-decided")
        {
        }
    }

    private void Schedule(int forGeneration)
    {
        // A stale generation arms nothing, which ends the timer chain after Stop.
        if (!IsCurrent(forGeneration) || timer is not null)
            return;
        timer = (options.SetTimer ?? KernelLoop.Timeout)(() =>
        {
            // Cleared before the tick so that the Schedule call at the end of Tick can arm the
            // next timer.
            timer = null;
            if (!IsCurrent(forGeneration))
                return;
            KernelLoop.Forget(Tick());
        }, continueEventWait ? 0 : intervalMs);

        async Task Tick()
        {
            try
            {
                await SyncOnce(forGeneration);
            }
            catch (Exception)
            {
            }
            // Rescheduled whether the sync succeeded or failed, using continueEventWait as the
            // sync left it.
            Schedule(forGeneration);
        }
    }

    private void Diagnostic(string stage, string? code = null)
    {
        try { options.DiagnosticSink?.Invoke(stage, code); }
        catch (Exception) { }
    }

    /// <summary>
    /// False after Stop, and for any generation older than the last Start or Stop.
    /// </summary>
    private bool IsCurrent(int forGeneration) => running && forGeneration == generation;
}
