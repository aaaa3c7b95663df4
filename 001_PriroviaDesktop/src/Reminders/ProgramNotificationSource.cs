/*
 * Filters notifications raised by local programs against a fixed catalog, then reads, validates
 * and passes accepted ones to a delivery callback. A separate publisher encrypts one event for
 * each eligible phone or tablet and posts it. The constructor builds the identity-to-program map
 * once. Configure sets the account and the enabled programs, creating or discarding per-program
 * policies. Accept checks a header against the current policy, deduplicates it by a hashed event
 * id, and runs content reading and delivery under timeouts. The account, the policies and the
 * pending count are shared state, so a Configure or Stop that runs while an Accept is in flight
 * turns that Accept's result into "stale".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Reminders;

public sealed partial class ProgramNotificationSource
{
    /// <summary>
    /// MaxSeen caps each program's dedup table, while MaxPending caps in-flight Accept calls across
    /// all programs together.
    /// </summary>
    private const int MaxPrograms = 16, MaxIdentities = 8, MaxSeen = 256, MaxPending = 16;
    /// <summary>
    /// All values are milliseconds: headers older than a minute are rejected, clocks up to 2 s
    /// ahead are tolerated, and reading and delivery each get their own time limit.
    /// </summary>
    private const double MaxAgeMs = 60_000, SeenTtlMs = 120_000, ProduceMs = 2000, DeliverMs = 10_000, SkewMs = 2000;
    [GeneratedRegex("^[a-z][a-z0-9-]{0,63}\\z")] private static partial Regex ProgramIdPattern();
    [GeneratedRegex("[\\x00-\\x1f\\x7f]")] private static partial Regex IdentityControls();
    [GeneratedRegex("^[0-9a-f]{64}\\z")] private static partial Regex NativeNotificationId();
    [GeneratedRegex("^[0-9]{1,20}\\z")] private static partial Regex OsNotificationId();
    private readonly Func<JsonObject, ProgramNotificationDeliveryScope, Task> deliver;
    private readonly Func<double> now;
    private readonly IReminderTimers timers;
    /// <summary>
    /// Maps each source identity to its program id, and no identity may belong to two programs.
    /// </summary>
    private readonly Dictionary<string, string> byApp = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only identities declared through SourceIdentities, so Accept can require a header to
    /// use the same kind of identity the catalog gave.
    /// </summary>
    private readonly HashSet<string> nativeIdentities = new(StringComparer.Ordinal), programs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Policy> policies = new(StringComparer.Ordinal);
    private string? account;
    private int pending;

    public ProgramNotificationSource(IReadOnlyList<SupportedNotificationProgram> catalog,
        Func<JsonObject, ProgramNotificationDeliveryScope, Task> deliver, Func<double> now, IReminderTimers timers)
    {
        this.deliver = deliver;
        this.now = now;
        this.timers = timers;
        // Any catalog fault throws here, so a constructed instance always has a valid catalog.
        if (catalog.Count > MaxPrograms) throw new ReminderContractException("program-notifications-catalog");
        foreach (var program in catalog)
        {
            var identities = program.SourceIdentities ?? program.AppUserModelIds;
            // Each program needs a unique id matching the pattern and exactly one of the two
            // identity lists, holding 1 to 8 entries.
            if (!ProgramIdPattern().IsMatch(program.Id) || programs.Contains(program.Id) ||
                identities == null || program.SourceIdentities != null && program.AppUserModelIds != null ||
                identities.Count is < 1 or > MaxIdentities)
                throw new ReminderContractException("program-notifications-catalog");
            programs.Add(program.Id);
            foreach (var identity in identities)
            {
                // An identity must be 1 to 256 characters with no control characters, and must not
                // already be claimed by any program.
                if (string.IsNullOrEmpty(identity) || identity.Length > 256 || IdentityControls().IsMatch(identity) ||
                    byApp.ContainsKey(identity)) throw new ReminderContractException("program-notifications-identity");
                byApp[identity] = program.Id;
                if (program.SourceIdentities != null) nativeIdentities.Add(identity);
            }
        }
    }

    public void Configure(string? accountKey, IReadOnlyList<string> enabled, IReadOnlyDictionary<string, string>? revisions = null)
    {
        revisions ??= new Dictionary<string, string>();
        if (accountKey != null && (accountKey.Length == 0 || accountKey.Length > 256))
            throw new ReminderContractException("program-notifications-account");
        if (enabled.Count > MaxPrograms || enabled.Distinct(StringComparer.Ordinal).Count() != enabled.Count ||
            enabled.Any(id => !programs.Contains(id))) throw new ReminderContractException("program-notifications-selection");
        // With a null account nothing is selected, so every existing policy is dropped; Stop
        // relies on this.
        var selected = new HashSet<string>(accountKey == null ? Array.Empty<string>() : enabled, StringComparer.Ordinal);
        // Revisions may only name selected programs and must match the contract's UUID pattern.
        foreach (var (id, revision) in revisions)
            if (!selected.Contains(id) || !ProgramNotificationContract.Uuid().IsMatch(revision))
                throw new ReminderContractException("program-notifications-revision");
        // A policy is dropped when the account changes, its program is deselected, or a non-empty
        // new revision differs from its own. Dropping it cancels its jobs and clears its seen
        // table. ToList lets entries be removed during the loop.
        foreach (var (id, policy) in policies.ToList())
            if (accountKey != account || !selected.Contains(id) || revisions.TryGetValue(id, out var revision) &&
                revision.Length > 0 && revision != policy.Revision)
            {
                policies.Remove(id);
                foreach (var job in policy.Pending.ToList()) Abort(job);
                policy.Seen.Clear();
            }
        account = accountKey;
        foreach (var id in selected)
            if (!policies.ContainsKey(id))
                policies[id] = new Policy(revisions.TryGetValue(id, out var revision) ? revision : Guid.NewGuid().ToString(), now());
    }

    private static void Abort(CancellationTokenSource job) { try { job.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>
    /// Returns identities whose program currently has a policy; with no account this is empty.
    /// </summary>
    public IReadOnlyList<string> EnabledAppUserModelIds() =>
        byApp.Where(pair => policies.ContainsKey(pair.Value)).Select(pair => pair.Key).ToList();
    public void Stop() => Configure(null, Array.Empty<string>(), null);

    /// <summary>
    /// Races the operation against cancellation of the job. The timer cancels the whole job after
    /// timeoutMs, so a timeout also makes every later Bounded call on that job throw at once. A
    /// losing operation is not awaited and only sees the token.
    /// </summary>
    private async Task<T> Bounded<T>(CancellationTokenSource abort, Func<Task<T>> operation, double timeoutMs)
    {
        if (abort.IsCancellationRequested) throw new OperationCanceledException("program-notifications-stale");
        var stopped = new TaskCompletionSource<T>();
        using var canceled = abort.Token.Register(() => stopped.TrySetException(new OperationCanceledException("program-notifications-stale")));
        using var timer = timers.After(timeoutMs, () => Abort(abort));
        var winner = await Task.WhenAny(operation(), stopped.Task);
        // Awaiting the winning task rethrows its exception, including the stale cancellation.
        return await winner;
    }

    public async Task<string> Accept(ProgramNotificationHeader header, Func<CancellationToken, Task<ProgramNotificationContent>> readContent)
    {
        var sourceIdentity = header.SourceIdentity ?? header.AppUserModelId;
        // Exactly one of the two identity fields must be set.
        if (string.IsNullOrEmpty(sourceIdentity) || header.SourceIdentity != null && header.AppUserModelId != null) return "ignored";
        var id = byApp.GetValueOrDefault(sourceIdentity);
        var policy = id == null ? null : policies.GetValueOrDefault(id);
        // A native identity must arrive as SourceIdentity, and any other identity as
        // AppUserModelId.
        if (nativeIdentities.Contains(sourceIdentity) != (header.SourceIdentity != null)) return "ignored";
        var accountKey = account;
        var ts = now();
        // Native ids must be 64 hex characters, and OS ids 1 to 20 digits. The time must be a safe
        // integer after Since and within the window. Example: with now = 100000 and CreatedAtMs =
        // 39000 the age is 61000 > 60000, so the header is ignored.
        if (id == null || policy == null || accountKey == null ||
            (header.SourceIdentity != null ? !NativeNotificationId().IsMatch(header.NotificationId) : !OsNotificationId().IsMatch(header.NotificationId)) ||
            !JsJson.IsSafeInteger(header.CreatedAtMs) || header.CreatedAtMs < 0 || header.CreatedAtMs <= policy.Since ||
            header.CreatedAtMs > ts + SkewMs || ts - header.CreatedAtMs > MaxAgeMs) return "ignored";
        // Hashes account, program, identity, notification id and time, so the same notification
        // under the same account always yields the same 32-character id.
        var eventId = "notification_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsJson.Stringify(new JsonArray {
            accountKey, id, sourceIdentity, header.NotificationId, header.CreatedAtMs
        }))))[..32];
        // Entries older than 120 s expire before the duplicate and capacity checks.
        foreach (var (seen, seenAt) in policy.Seen.ToList()) if (ts - seenAt > SeenTtlMs) policy.Seen.Remove(seen);
        if (policy.Seen.ContainsKey(eventId)) return "duplicate";
        if (policy.Seen.Count >= MaxSeen || pending >= MaxPending) return "busy";
        var job = new CancellationTokenSource();
        policy.Pending.Add(job);
        pending++;
        // The event is marked seen before its content is read, so a concurrent repeat reports
        // "duplicate". A failed attempt is also not retried until the entry expires.
        policy.Seen[eventId] = ts;
        // Current turns false once the job is cancelled, the account changes, or the policy object
        // is replaced, for example by a new revision.
        bool Current() => !job.IsCancellationRequested && account == accountKey && policies.GetValueOrDefault(id) == policy;
        try
        {
            var content = await Bounded(job, () => readContent(job.Token), ProduceMs);
            if (!Current()) return "stale";
            // The title must be 1 to 160 characters and the body at most 4000, and their joined
            // text must not match the forbidden-content pattern.
            if (content == null || content.Title.Length is < 1 or > 160 || content.Body?.Length > 4000 ||
                ProgramNotificationContract.ForbiddenContent().IsMatch(content.Title + content.Body)) return "failed";
            var notification = new JsonObject
            {
                ["schemaVersion"] = 1, ["eventId"] = eventId, ["programId"] = id, ["policyRevision"] = policy.Revision,
                ["title"] = content.Title, ["body"] = content.Body, ["occurredAt"] = JsDate.ToIsoString(header.CreatedAtMs)
            };
            await Bounded(job, async () =>
            {
                // The scope passes Current along so the delivery callback can detect staleness
                // itself.
                await deliver(notification, new ProgramNotificationDeliveryScope(accountKey, job.Token, Current));
                return true;
            }, DeliverMs);
            return Current() ? "accepted" : "stale";
        }
        catch { return Current() ? "failed" : "stale"; }
        finally
        {
            // Runs on every path, so the slot and the pending count are always released.
            policy.Pending.Remove(job);
            pending--;
        }
    }

    /// <summary>
    /// Per-program state: the revision, the enable time, a map from seen event id to the time it
    /// was seen, and the in-flight job sources.
    /// </summary>
    private sealed class Policy(string revision, double since)
    {
        public string Revision { get; } = revision;
        public double Since { get; } = since;
        public Dictionary<string, double> Seen { get; } = new();
        public HashSet<CancellationTokenSource> Pending { get; } = new();
    }
}

public static class ProgramNotificationPublisher
{
    public const int MaxTargets = 16;
    public const double EnvelopeLifetimeMs = 900_000, MaxEventAgeMs = 60_000;

    public static async Task<int> PublishAsync(IProgramNotificationClient client, string sourceDeviceId,
        JsonObject sourceEvent, ProgramNotificationDeliveryScope scope, Func<double> now)
    {
        // Throws when the scope is no longer valid or its signal is cancelled, and is rechecked
        // after each await.
        void Guard() { if (!scope.Valid() || scope.Signal.IsCancellationRequested) throw new ReminderContractException("program-delivery-stale"); }
        Guard();
        // Works on a clone so the caller's object is not changed; kind is added before contract
        // validation.
        var withKind = (JsonObject)sourceEvent.DeepClone();
        withKind["kind"] = "program-notification";
        var notification = ProgramNotificationContract.ValidateEvent(withKind);
        var directory = await client.ReminderEncryptionDirectory();
        Guard();
        // Targets are android, ios and harmonyos devices other than the source, at most 16, in
        // directory order.
        var targets = directory["devices"]!.AsArray().OfType<JsonObject>()
            .Where(device => { var platform = JsJson.Str(device["platform"]); return platform == "android" || platform == "ios" || platform == "harmonyos"; })
            .Where(device => JsJson.Str(device["deviceId"]) != sourceDeviceId).Take(MaxTargets).ToList();
        var accepted = 0;
        var occurred = JsDate.Parse(JsJson.Str(notification["occurredAt"])!);
        var plaintext = JsJson.StringifyUtf8(notification);
        foreach (var device in targets)
        {
            Guard();
            var ts = now();
            // The age is rechecked for each device because each publish awaits. Exceeding it
            // throws, so the remaining devices are not tried.
            if (ts - occurred > MaxEventAgeMs || occurred > ts + 2000) throw new ReminderContractException("program-delivery-expired");
            var targetDeviceId = JsJson.Str(device["deviceId"])!;
            // The envelope expires 15 minutes after creation. The idempotency key hashes source,
            // event and target, so republishing the same event to the same device reuses the key.
            var binding = new ReminderBinding("envelope_" + Guid.NewGuid().ToString("N"), sourceDeviceId, targetDeviceId,
                ProgramNotificationContract.Channel(JsJson.Str(notification["programId"])!, JsJson.Str(notification["policyRevision"])!),
                JsDate.ToIsoString(ts), JsDate.ToIsoString(ts + EnvelopeLifetimeMs), "delivery_" + Convert.ToHexStringLower(
                    SHA256.HashData(Encoding.UTF8.GetBytes(sourceDeviceId + ":" + JsJson.Str(notification["eventId"]) + ":" + targetDeviceId)))[..32], null, null, null);
            var content = ReminderCrypto.Encrypt(plaintext, JsJson.Str(device["publicKeySpkiBase64"])!, binding);
            Guard();
            var status = await client.PublishReminder(new JsonObject
            {
                ["schemaVersion"] = 1, ["envelopeId"] = binding.EnvelopeId, ["sourceDeviceId"] = binding.SourceDeviceId,
                ["targetDeviceId"] = binding.TargetDeviceId, ["channelId"] = binding.ChannelId, ["createdAt"] = binding.CreatedAt,
                ["expiresAt"] = binding.ExpiresAt, ["idempotencyKey"] = binding.IdempotencyKey, ["ciphertextBase64"] = content.CiphertextBase64,
                ["ephemeralPublicKeySpkiBase64"] = content.EphemeralPublicKeySpkiBase64, ["nonceBase64"] = content.NonceBase64
            });
            // Only "accepted" and "duplicate" count, and any other status still lets the loop
            // continue.
            if (status is "accepted" or "duplicate") accepted++;
        }
        return accepted;
    }
}
