/*
 * Keeps one program's notification forwarding in step with the signed-in account and an enabled
 * flag. Configure turns the pair into a selection, halts any running context and appends work to a
 * single task chain; that work first disables stale server-side opt-ins and then calls Start.
 * Start brings up a listener adapter, writes an enabled policy through the account's client, arms
 * expiry and renewal timers, and points the notification source at that policy revision. Halt
 * bumps a generation counter, and each async step rechecks generation, account and selection so it
 * gives up once superseded. Failures go through Interrupted, which halts, keeps the stopped
 * context for revocation or reuse, and schedules a backoff retry of Configure.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public sealed class ProgramNotificationRuntime
{
    private readonly ProgramNotificationRuntimeOptions options;
    private readonly ProgramNotificationSource source;
    private readonly string programId;
    /// <summary>
    /// Contexts whose server-side opt-in still has to be disabled. Context does not override
    /// equality, so the set holds distinct instances and the same context is never queued twice.
    /// </summary>
    private readonly HashSet<Context> pendingRevocations = [];
    /// <summary>
    /// Bumped by every Halt; async work captures the value it started under and stops as soon as it
    /// no longer matches.
    /// </summary>
    private int generation;
    /// <summary>
    /// JSON form of the last requested account/enabled pair, compared as a string to spot repeated
    /// or changed requests.
    /// </summary>
    private string selection = string.Empty;
    private Context? context;
    /// <summary>
    /// Context halted with a policy still on the server, kept so a resume for the same selection
    /// can reuse that opt-in instead of revoking it.
    /// </summary>
    private Context? suspended;
    /// <summary>
    /// Selection that was active when SuspendAsync ran; Configure with the same selection is then
    /// treated as a resume, not an account change.
    /// </summary>
    private string? suspendedSelection;
    /// <summary>
    /// End of the serialized work chain; each new step awaits it settled, so steps run one after
    /// another and an earlier failure never blocks later ones.
    /// </summary>
    private Task tail = Task.CompletedTask;
    private ProgramNotificationRuntimeStatus value = new("off");
    private IProgramNotificationAdapter? adapter;
    private IDisposable? timer, expiryTimer, retryTimer;
    /// <summary>
    /// Backoff counter for Interrupted retries; reset when the selection changes or a renewal
    /// succeeds.
    /// </summary>
    private int retryAttempt;
    /// <summary>
    /// Captured from the adapter in Halt so that turning off can report a configuration conflict
    /// instead of "off".
    /// </summary>
    private bool configurationCleanupBlocked;
    public const string CodexNotificationAppId = "OpenAI.Codex_2p2nqsd0c76g0!App";

    public ProgramNotificationRuntime(ProgramNotificationRuntimeOptions options)
    {
        this.options = options;
        programId = options.ProgramId;
        // Only the two program ids accepted here get past construction; any other value is a
        // contract error.
        if (programId is not ("codex" or "claude-code"))
        {
            throw new ReminderContractException("program-notifications-catalog");
        }
        // Every program except the first requires a source identity, so the fallback to the fixed
        // app id below can only apply to the first one.
        if (programId != "codex" && string.IsNullOrEmpty(options.SourceIdentity))
        {
            throw new ReminderContractException("program-notifications-catalog");
        }
        var identity = options.SourceIdentity;
        var program = identity is { Length: > 0 }
            ? new SupportedNotificationProgram(programId, null, [identity])
            : new SupportedNotificationProgram(
                programId,
                [CodexNotificationAppId],
                null);
        // The delivery callback refuses to publish unless the current context is live and the
        // scope belongs to its account, turning late deliveries into a "program-delivery-stale"
        // error.
        source = new ProgramNotificationSource(
            [program],
            async (notification, scope) =>
            {
                var current = context;
                if (current is null || !Live(current) || scope.AccountKey != current.Account)
                {
                    throw new ReminderContractException("program-delivery-stale");
                }
                // The scope's Valid check is widened so a publish in flight also becomes invalid
                // the moment this context stops being live.
                await ProgramNotificationPublisher.PublishAsync(
                    current.Client,
                    options.SourceDeviceId,
                    notification,
                    scope with { Valid = () => scope.Valid() && Live(current) },
                    options.Now);
            },
            options.Now,
            options.Timers);
    }

    public ProgramNotificationRuntimeStatus Status() =>
        value;

    /// <summary>
    /// Encodes a null account as JSON null, so for example Selection(null, false) yields the fixed
    /// "off" selection used by SuspendAsync and StopAsync.
    /// </summary>
    private static string Selection(string? account, bool enabled) =>
        JsJson.Stringify(new JsonArray(account, enabled));

    /// <summary>
    /// A context is live only while it is still the current one, its generation and account still
    /// match, and its stored policy is enabled with an expiry in the future.
    /// </summary>
    private bool Live(Context current) =>
        context == current &&
        generation == current.Generation &&
        options.CurrentAccount() == current.Account &&
        current.Policy is { } p &&
        JsJson.Bool(p["enabled"]) is true &&
        JsDate.Parse(JsJson.Str(p["expiresAt"])) > options.Now();

    /// <summary>
    /// Tears down everything tied to the running context and returns it, so the caller decides
    /// whether to revoke it or keep it as suspended.
    /// </summary>
    private Context? Halt()
    {
        var stopped = context;
        context = null;
        generation++;
        source.Stop();
        adapter?.Stop();
        if (adapter is not null)
        {
            // Read before the adapter reference is dropped, since this is the only point where its
            // cleanup state is still reachable.
            configurationCleanupBlocked = adapter.ConfigurationCleanupBlocked();
        }

        adapter = null;
        timer?.Dispose();
        expiryTimer?.Dispose();
        retryTimer?.Dispose();
        timer = expiryTimer = retryTimer = null;
        return stopped;
    }

    /// <summary>
    /// Awaits a task only for completion, swallowing its exception so the chain continues.
    /// </summary>
    private static async Task Settled(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
        }
    }

    private void Interrupted(
        string account,
        int at,
        string state,
        ProgramNotificationSourceStatus? status = null,
        bool keepSource = true)
    {
        // Ignores interruptions from superseded generations, from another account, or after the
        // user switched the selection away.
        if (at != generation ||
            options.CurrentAccount() != account ||
            selection != Selection(account, true))
        {
            return;
        }
        // With keepSource the prior source status survives when none is given; without it the
        // given status, possibly null, replaces it.
        var stopSource = keepSource ? status ?? value.Source : status;
        var stopped = Halt();
        var stoppedGeneration = generation;
        bool IsCurrent() =>
            stoppedGeneration == generation &&
            options.CurrentAccount() == account &&
            selection == Selection(account, true);
        if (stopped is not null)
        {
            // A denied permission goes straight to revocation, while other losses keep a context
            // with a policy as suspended so a retry can reuse its opt-in.
            if (state == "permission-denied")
            {
                pendingRevocations.Add(stopped);
            }
            else if (stopped.Policy is not null)
            {
                suspended = stopped;
            }
        }

        value = new ProgramNotificationRuntimeStatus(state, stopSource);
        var previousTail = tail;
        // Queues a revocation pass onto the chain, skipped if a newer Configure or Halt has run by
        // then.
        var next = async () =>
        {
            await Settled(previousTail);
            await Task.Yield();
            if (stoppedGeneration != generation ||
                options.CurrentAccount() != account ||
                selection != Selection(account, true))
            {
                return;
            }

            var iteration = pendingRevocations.ToList();
            for (var i = 0; i < iteration.Count; i++)
            {
                if (await Revoke(iteration[i]))
                {
                    pendingRevocations.Remove(iteration[i]);
                }
            }
        };
        var pending = next();
        // Runs after the revocation pass; permission-denied is not retried. The delay doubles per
        // attempt, for example attempts 0 to 3 give 2000, 4000, 8000 and 16000 ms, and attempt 4
        // and later give min(30000, 32000) = 30000 ms.
        var scheduleRetry = async () =>
        {
            await Settled(pending);
            await Task.Yield();
            if (!IsCurrent() || state == "permission-denied")
            {
                return;
            }

            var attempt = retryAttempt++;
            retryTimer = options.Timers.After(
                Math.Min(30000, 2000 * Math.Pow(2, Math.Min(attempt, 4))),
                () =>
                {
                    retryTimer = null;
                    if (IsCurrent())
                    {
                        // Forced so Configure restarts even though the selection string is
                        // unchanged.
                        _ = Configure(account, true, true);
                    }
                });
        };

        tail = scheduleRetry();
    }

    public Task Configure(string? account, bool enabled, bool force = false)
    {
        var normalized = Selection(account, enabled);
        // A repeat of the current selection just joins the existing chain unless forced, as
        // retries are.
        if (!force && normalized == selection)
        {
            return tail;
        }
        // A selection matching the one saved by SuspendAsync counts as a resume, so the suspended
        // opt-in is not revoked.
        var accountChanged = normalized != selection &&
            normalized != suspendedSelection;
        suspendedSelection = null;
        if (normalized != selection)
        {
            retryAttempt = 0;
        }
        selection = normalized;
        var previous = Halt();
        var at = generation;
        // On a real change both the running and the suspended context lose their opt-in; otherwise
        // the running one is kept as suspended for reuse by Start.
        if (accountChanged)
        {
            if (previous is not null)
            {
                pendingRevocations.Add(previous);
            }
            if (suspended is not null)
            {
                pendingRevocations.Add(suspended);
                suspended = null;
            }
        }
        else if (previous?.Policy is not null)
        {
            suspended = previous;
        }

        // Status changes right away, before the queued work runs, so callers see "starting" or the
        // off state immediately.
        value = value with
        {
            State = enabled && account is not null
                ? "starting"
                : configurationCleanupBlocked
                    ? "configuration-conflict"
                    : "off"
        };
        var previousTail = tail;
        var body = async () =>
        {
            await Settled(previousTail);
            await Task.Yield();
            // Revocations run before any new opt-in; a failed one stays queued and is retried by
            // later passes.
            var revocations = pendingRevocations.ToList();
            for (var index = 0; index < revocations.Count; index++)
            {
                if (await Revoke(revocations[index]))
                {
                    pendingRevocations.Remove(revocations[index]);
                }
            }

            // Computed before the generation check so the off branch can still report leftover
            // revocations.
            var retainedWriteOwner = pendingRevocations.Count > 0;
            if (at != generation)
            {
                return;
            }
            if (account is null || !enabled)
            {
                if (retainedWriteOwner)
                {
                    value = value with { State = "revocation-pending" };
                }

                return;
            }
            // With 16 or more unrevoked contexts no new opt-in is written until some of them
            // clear.
            if (pendingRevocations.Count >= 16)
            {
                value = value with { State = "revocation-pending" };
                return;
            }
            await Start(account, at);
        };
        var running = body();
        // An unexpected failure in the body is routed into Interrupted, so an enabled selection
        // still gets a retry.
        var guarded = async () =>
        {
            try
            {
                await running;
            }
            catch (Exception)
            {
                if (account is not null && enabled)
                {
                    Interrupted(account, at, "service-unavailable");
                }
            }
        };
        tail = guarded();
        return tail;
    }

    private async Task<bool> Revoke(Context target)
    {
        // A context that never got a policy has nothing on the server to disable.
        if (target.Policy is not { } policy)
        {
            return true;
        }
        try
        {
            // Writes a disabled policy guarded by the context's last known revision, so it cannot
            // overwrite a newer opt-in.
            await target.Client.UpdateProgramNotificationPolicy(
                new JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["programId"] = programId,
                    ["enabled"] = false,
                    ["revision"] = Guid.NewGuid().ToString(),
                    ["expectedRevision"] = JsJson.Str(policy["revision"])
                });
            return true;
        }
        catch (Exception)
        {
            // A lost response may still have committed; confirm against the
            // server's current policy instead.
        }
        try
        {
            var current = (await target.Client.ProgramNotificationPolicies())
                .FirstOrDefault(p => JsJson.Str(p["programId"]) == programId);
            // Counts as revoked when the server has no policy for the program, holds another
            // revision, is disabled or has expired; a failed read leaves the context queued.
            return current is null ||
                JsJson.Str(current["revision"]) != JsJson.Str(policy["revision"]) ||
                JsJson.Bool(current["enabled"]) is not true ||
                JsDate.Parse(JsJson.Str(current["expiresAt"])) <= options.Now();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Isolates the delivery outcome callback so an exception in it cannot break delivery.
    /// </summary>
    private void Report(string outcome)
    {
        try
        {
            options.OnDeliveryOutcome?.Invoke(outcome);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Every await is followed by a generation and account check, because Configure or Interrupted
    /// may have halted this run in the meantime.
    /// </summary>
    private async Task Start(string account, int at)
    {
        IProgramNotificationAdapter started = options.CreateAdapter();
        adapter = started;
        ProgramNotificationSourceStatus status;
        try
        {
            status = await started.Start(
                (h, n) =>
                {
                    // Notifications arriving after the run was superseded are reported as "stale"
                    // and not delivered.
                    if (at != generation || options.CurrentAccount() != account)
                    {
                        Report("stale");
                        return;
                    }

                    _ = Deliver(h, n, Report);
                },
                stopped =>
                {
                    if (at != generation || options.CurrentAccount() != account)
                    {
                        return;
                    }

                    // A stop reported by the adapter becomes permission-denied when access was
                    // denied and source-unavailable otherwise; the latter is retried with backoff.
                    Interrupted(
                        account,
                        at,
                        stopped?.Access == "denied"
                            ? "permission-denied"
                            : "source-unavailable",
                        stopped ?? value.Source,
                        false);
                });
        }
        catch (Exception ex)
        {
            // A removed source package or a real listener-state collision is
            // not transient reconnectable source loss.
            if (at == generation &&
                account == options.CurrentAccount() &&
                ex is ProgramNotificationSourceException &&
                (ex.Message == "program-source-package-unavailable" ||
                    ex.Message == "program-source-configuration-conflict"))
            {
                // These two states are terminal: no retry is scheduled and the adapter is stopped.
                value = new ProgramNotificationRuntimeStatus(
                    ex.Message == "program-source-configuration-conflict"
                        ? "configuration-conflict"
                        : "package-unavailable");
                started.Stop();
                return;
            }

            if (at == generation &&
                account == options.CurrentAccount())
            {
                Interrupted(
                    account,
                    at,
                    "source-unavailable",
                    keepSource: false);
            }
            return;
        }
        // A run superseded while the adapter was starting stops its own adapter, since Halt may
        // already have cleared the reference.
        if (at != generation || account != options.CurrentAccount())
        {
            started.Stop();
            return;
        }
        value = new ProgramNotificationRuntimeStatus("starting", status);
        // Access "unavailable" is treated as transient and retried; a missing install or a denied
        // or still-required permission just parks the adapter with that state.
        if (status.Access != "allowed" || !status.Installed)
        {
            var state = status.Access == "unavailable"
                ? "source-unavailable"
                : !status.Installed
                    ? "not-installed"
                    : status.Access == "denied"
                        ? "permission-denied"
                        : "permission-required";
            if (state == "source-unavailable")
            {
                Interrupted(account, at, state, status, keepSource: false);
                return;
            }
            value = new ProgramNotificationRuntimeStatus(state, status);
            started.Stop();
            return;
        }
        try
        {
            var client = await options.Client(account);
            if (at != generation || account != options.CurrentAccount())
            {
                return;
            }
            var current = await client.ProgramNotificationPolicies();
            if (at != generation || account != options.CurrentAccount())
            {
                return;
            }
            var existing = current.FirstOrDefault(p =>
                JsJson.Str(p["programId"]) == programId);
            // The context is published before the policy write so the delivery callback and Halt
            // see it, but it is not live until a policy is stored.
            var ctx = new Context(account, at, client);
            context = ctx;
            // An already enabled server policy keeps its revision, so a resume keeps the same
            // opt-in identity; otherwise a fresh one is generated.
            var previousOptIn = existing is not null &&
                JsJson.Bool(existing["enabled"]) is true
                ? JsJson.Str(existing["revision"])
                : null;
            JsonObject policy;
            try
            {
                policy = await client.UpdateProgramNotificationPolicy(
                    new JsonObject
                    {
                        ["schemaVersion"] = 1,
                        ["programId"] = programId,
                        ["enabled"] = true,
                        ["revision"] = previousOptIn ?? Guid.NewGuid().ToString(),
                        ["expectedRevision"] = existing is null
                            ? null
                            : JsJson.Str(existing["revision"])
                    });
            }
            catch (ContractException ex) when
                (previousOptIn is not null && ex.Code == "public-signal-http-409")
            {
                // On a 409 the write is retried with a new revision, expecting the previous opt-in
                // to still be current.
                if (at != generation || account != options.CurrentAccount())
                {
                    return;
                }
                // Only a durable previous opt-in can race a concurrent restore.
                policy = await client.UpdateProgramNotificationPolicy(
                    new JsonObject
                    {
                        ["schemaVersion"] = 1,
                        ["programId"] = programId,
                        ["enabled"] = true,
                        ["revision"] = Guid.NewGuid().ToString(),
                        ["expectedRevision"] = previousOptIn
                    });
            }
            // The fresh opt-in replaces whatever was suspended, so nothing further is kept for
            // reuse.
            suspended = null;
            ctx.Policy = policy;
            // If the run was superseded during the write, the just-written opt-in is revoked at
            // once, or queued when that fails.
            if (at != generation || account != options.CurrentAccount() || context != ctx)
            {
                if (!await Revoke(ctx))
                {
                    pendingRevocations.Add(ctx);
                    value = value with { State = "revocation-pending" };
                }

                return;
            }
            Arm(ctx);
            // The source is told which policy revision it serves for this account before the
            // adapter starts passing notifications.
            source.Configure(
                account,
                [programId],
                new Dictionary<string, string>
                {
                    [programId] = JsJson.Str(policy["revision"])
                });
            started.Enable(options.Now());
            value = new ProgramNotificationRuntimeStatus("listening", status);
        }
        catch (Exception)
        {
            if (at == generation && account == options.CurrentAccount())
            {
                Interrupted(account, at, "service-unavailable");
            }
        }
    }

    /// <summary>
    /// Supplies the content already received to the source and reports its outcome string, or
    /// "failed" on any exception.
    /// </summary>
    private async Task Deliver(
        ProgramNotificationHeader header,
        ProgramNotificationContent content,
        Action<string> report)
    {
        try
        {
            report(await source.Accept(header, _ => Task.FromResult(content)));
        }
        catch (Exception)
        {
            report("failed");
        }
    }

    private void Arm(Context current)
    {
        expiryTimer?.Dispose();
        // Expires the run when the policy's expiresAt is reached. For example, with 60000 ms left
        // the expiry fires at 60000 ms, while the renewal below runs at 20000 ms and normally
        // re-arms first.
        expiryTimer = options.Timers.After(
            Math.Max(
                0,
                JsDate.Parse(JsJson.Str(current.Policy!["expiresAt"])) -
                    options.Now()),
            () =>
            {
                if (context == current)
                {
                    Interrupted(
                        current.Account,
                        current.Generation,
                        "service-unavailable");
                }
            });
        timer = options.Timers.After(20000, () => _ = Renew(current));
    }

    /// <summary>
    /// Extends the opt-in by rewriting the same revision, expecting that revision, and then re-arms
    /// both timers.
    /// </summary>
    private async Task Renew(Context current)
    {
        if (!Live(current))
        {
            return;
        }
        try
        {
            var client = await options.Client(current.Account);
            if (!Live(current))
            {
                return;
            }
            // The refreshed client replaces the stored one so later revocation uses it too.
            current.Client = client;
            var revision = JsJson.Str(current.Policy!["revision"]);
            var r = await current.Client.UpdateProgramNotificationPolicy(
                new JsonObject
                {
                    ["schemaVersion"] = 1,
                    ["programId"] = programId,
                    ["enabled"] = true,
                    ["revision"] = revision,
                    ["expectedRevision"] = revision
                });
            // Liveness is taken before storing the reply, and the reply is stored either way, so a
            // revocation of a superseded context targets the newest revision.
            var stillCurrent = Live(current);
            current.Policy = r;
            if (!stillCurrent)
            {
                if (!await Revoke(current))
                {
                    pendingRevocations.Add(current);
                }

                return;
            }
            retryAttempt = 0;
            Arm(current);
        }
        catch (Exception)
        {
            // A failed renewal interrupts only while this context is still current; otherwise the
            // halt already happened elsewhere.
            if (context != current)
            {
                return;
            }
            Interrupted(current.Account, current.Generation, "service-unavailable");
        }
    }

    /// <summary>
    /// Unlike suspending, stopping gives up the suspended opt-in too, then forces Configure to the
    /// off selection with a null suspendedSelection so a running context is revoked as well.
    /// </summary>
    public Task StopAsync()
    {
        if (suspended is not null)
        {
            pendingRevocations.Add(suspended);
            suspended = null;
        }
        suspendedSelection = null;
        return Configure(null, false, true);
    }

    /// <summary>
    /// Halts without queuing revocation and remembers the old selection, so a later Configure with
    /// it resumes with the same server opt-in; nothing is appended to the chain.
    /// </summary>
    public Task SuspendAsync()
    {
        if (selection != Selection(null, false))
        {
            suspendedSelection = selection;
        }

        selection = Selection(null, false);

        var stopped = Halt();
        if (stopped?.Policy is not null)
        {
            suspended = stopped;
        }
        value = value with { State = "off" };
        return tail;
    }

    /// <summary>
    /// Holds one run's account, generation, client and written policy. Policy stays null until the
    /// opt-in write succeeds, and Live and Revoke rely on that.
    /// </summary>
    private sealed class Context(
        string account,
        int generation,
        IProgramNotificationClient client)
    {
        public string Account { get; } = account;
        public int Generation { get; } = generation;
        public IProgramNotificationClient Client { get; set; } = client;
        public JsonObject? Policy { get; set; }
    }
}
