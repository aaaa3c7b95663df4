/*
 * Runs a two-step remote power request against a persisted journal. A prepare request stores a
 * record with a random one-time token and returns that token. A later confirm, cancel or status
 * request with the same operation id is checked against the record. Every journal read and change
 * happens inside a journal.Transaction callback. A confirm first commits the record as
 * dispatching, then calls beforeDispatch and the provider outside any transaction, then stores the
 * provider's outcome in a second transaction. The caller's stillAllowed check is run again at each
 * of these stages.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Power;

public sealed class RemotePowerCoordinator
{
    /// <summary>
    /// Prepare is refused with journal-unavailable when the journal, after pruning, still holds
    /// this many records.
    /// </summary>
    public const int JournalMaxRecords = 256;
    public const long SleepSettleMs = 30000;
    /// <summary>
    /// Lifetime of a prepared record. A confirm or cancel at or after expiresAtMs gets
    /// prepare-expired.
    /// </summary>
    const long PrepareMs = 30000;
    readonly IRemotePowerJournal journal;
    readonly IRemotePowerProvider provider;
    /// <summary>
    /// Awaited after the dispatching record is committed and before the provider is called. It
    /// receives the same liveness check that Receive uses.
    /// </summary>
    readonly Func<Func<bool>, Task> beforeDispatch;
    readonly Func<long> now;
    /// <summary>
    /// When null, Settled is always false. Finished rows are then never pruned for age, and
    /// dispatching, accepted or outcome-unknown rows keep blocking new prepares for their boot.
    /// </summary>
    readonly long? settleMs;

    public RemotePowerCoordinator(
        IRemotePowerJournal journal,
        IRemotePowerProvider provider,
        Func<Func<bool>, Task> beforeDispatch,
        Func<long>? now = null,
        long? settleMs = null)
    {
        this.journal = journal;
        this.provider = provider;
        this.beforeDispatch = beforeDispatch;
        // Clock in Unix milliseconds. Every stored timestamp and expiry comes from it.
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this.settleMs = settleMs;
    }

    /// <summary>
    /// With settleMs 60000 and updatedAtMs 1000, a finished row counts as settled once now()
    /// reaches 61000. Settled rows are pruned at the next prepare and stop blocking it.
    /// </summary>
    bool Settled(JsonObject row) => settleMs is long held
        && (JsJson.Str(row["state"]) is "dispatching" or "accepted" or "outcome-unknown" or "rejected")
        && Number(row, "updatedAtMs") + held <= now();

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes. The journal stores only these digests, never the
    /// raw prepare token.
    /// </summary>
    internal static string Digest(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Changing any of the seven scope fields gives a different hash. A record made under one scope
    /// therefore conflicts with requests from another.
    /// </summary>
    static string ScopeDigest(RemotePowerScope scope) => Digest(JsJson.Stringify(new JsonArray(
        scope.HostIdentity, scope.BootId, scope.SessionId, scope.Generation,
        scope.Nonce, scope.SourceId, scope.SourceEpoch)));
    static string Operation(JsonObject request) => JsJson.Str(request["operationId"]);
    static string Action(JsonObject request) => JsJson.Str(request["action"]);
    static string Type(JsonObject request) => JsJson.Str(request["type"]);

    public bool Supported() => provider.Supported();

    static JsonObject PublicResult(JsonObject request, string state, JsonNode? reason) => new()
    {
        ["version"] = 1, ["type"] = "power.result", ["operationId"] = Operation(request),
        ["action"] = Action(request), ["state"] = state, ["reason"] = reason?.DeepClone()
    };

    static JsonObject PublicResult(JsonObject request, string state, string reason)
        => PublicResult(request, state, JsonValue.Create(reason));

    static JsonObject ResultOf(JsonObject request, JsonObject record)
    {
        var state = JsJson.Str(record["state"]);
        // A record left in dispatching has no recorded provider result, so callers see
        // outcome-unknown.
        var result = state == "dispatching"
            ? PublicResult(request, "outcome-unknown", "dispatch-unknown")
            : PublicResult(request, state, record["reason"]);
        if (state == "prepared") result["expiresAtMs"] = record["expiresAtMs"]?.DeepClone();
        return result;
    }

    static JsonArray Records(JsonObject document) => (JsonArray)document["records"]!;
    /// <summary>
    /// A missing or non-numeric field gives NaN, and every comparison against NaN is false.
    /// </summary>
    static double Number(JsonObject record, string key)
        => JsJson.Num(record[key]) ?? double.NaN;

    public async Task<JsonObject> Receive(
        JsonObject request, RemotePowerScope scope, Func<bool> stillAllowed)
    {
        if (!provider.Supported()) return PublicResult(request, "rejected", "unsupported");
        bool AllowedNow() { try { return stillAllowed(); } catch { return false; } }
        // A stillAllowed that throws counts as not allowed. The request's sourceId must also match
        // the scope.
        if (!AllowedNow() || JsJson.Str(request["sourceId"]) != scope.SourceId)
            return PublicResult(request, "rejected", "scope-retired");
        var scopeHash = ScopeDigest(scope);
        // Ties the operation id to host, account and controller. The same id from a different
        // owner yields operation-conflict.
        var ownerHash = Digest(JsJson.Stringify(new JsonArray(
            scope.HostIdentity!, scope.AccountId!, scope.ControllerFingerprint!)));
        var operationId = Operation(request);
        var action = Action(request);
        var type = Type(request);
        var dispatch = false;
        PowerDispatchOutcome outcome = default;
        // Runs inside the journal transaction and returns the reply. It sets dispatch only when a
        // confirm is committed as dispatching, which Receive checks after the commit.
        JsonObject Write(JsonObject document)
        {
            if (!AllowedNow()) return PublicResult(request, "rejected", "scope-retired");
            var existing = Records(document).OfType<JsonObject>()
                .FirstOrDefault(row => JsJson.Str(row["operationId"]) == operationId);
            if (existing != null && (JsJson.Str(existing["action"]) != action
                || JsJson.Str(existing["ownerHash"]) != ownerHash))
                return PublicResult(request, "rejected", "operation-conflict");
            if (type == "power.status")
            {
                if (existing == null) return PublicResult(request, "rejected", "operation-not-found");
                return ResultOf(request, existing);
            }
            if (existing != null && JsJson.Str(existing["scopeHash"]) != scopeHash)
                return PublicResult(request, "rejected", "operation-conflict");
            // Repeating a request for an operation that is already past prepared returns its
            // stored result and does not act again.
            if (existing != null && JsJson.Str(existing["state"]) != "prepared")
                return ResultOf(request, existing);
            if (type == "power.prepare")
            {
                if (existing != null)
                    return PublicResult(request, "rejected", "prepare-mismatch");
                // Only one live operation per boot is allowed. A prepared row still before expiry,
                // or an unsettled dispatching, accepted or outcome-unknown row, blocks the new
                // prepare.
                var active = Records(document).OfType<JsonObject>()
                    .FirstOrDefault(row => JsJson.Str(row["bootId"]) == scope.BootId
                        && (JsJson.Str(row["state"]) is { } state && (state is "dispatching" or "accepted" or "outcome-unknown") && !Settled(row)
                            || JsJson.Str(row["state"]) == "prepared" && Number(row, "expiresAtMs") > now()));
                if (active != null)
                    return PublicResult(request, "rejected", "operation-conflict");
                var records = Records(document);
                // Drops cancelled rows, expired prepared rows and settled rows. Entries that are
                // not objects are kept.
                var kept = records.Where(row => row is not JsonObject held
                    || JsJson.Str(held["state"]) != "cancelled"
                        && (JsJson.Str(held["state"]) != "prepared" || Number(held, "expiresAtMs") > now())
                        && !Settled(held)
                ).ToList();
                // A JsonNode can have only one parent, so the kept rows are detached before being
                // added to the new array.
                records.Clear();
                var retained = new JsonArray();
                foreach (var row in kept) retained.Add(row);
                document["records"] = retained;
                if (retained.Count >= JournalMaxRecords)
                    return PublicResult(request, "rejected", "journal-unavailable");
                // The token appears only in this reply. Later requests must present it, and it is
                // checked by digest.
                var token = NodeBase64.RandomUrl(32);
                var expiresAt = now() + PrepareMs;
                retained.Add(new JsonObject
                {
                    ["operationId"] = operationId, ["action"] = action,
                    ["scopeHash"] = scopeHash, ["ownerHash"] = ownerHash,
                    ["bootId"] = scope.BootId, ["state"] = "prepared",
                    ["reason"] = "none", ["tokenHash"] = Digest(token),
                    ["expiresAtMs"] = expiresAt, ["updatedAtMs"] = now()
                });
                var prepared = PublicResult(request, "prepared", "none");
                prepared["prepareToken"] = token;
                prepared["expiresAtMs"] = expiresAt;
                return prepared;
            }
            if (existing == null) return PublicResult(request, "rejected", "operation-not-found");
            if (Number(existing, "expiresAtMs") <= now())
                return PublicResult(request, "rejected", "prepare-expired");
            if (Digest(JsJson.Str(request["prepareToken"])) != JsJson.Str(existing["tokenHash"]))
                return PublicResult(request, "rejected", "prepare-mismatch");
            // The timestamp is refreshed for both cancel and confirm. Settling is measured from
            // this point.
            existing["updatedAtMs"] = now();
            if (type == "power.cancel")
            {
                existing["state"] = "cancelled";
                return ResultOf(request, existing);
            }
            // Dispatching is committed before the provider runs. If nothing later updates the
            // record, status reports outcome-unknown.
            existing["state"] = "dispatching";
            existing["reason"] = "dispatch-unknown";
            dispatch = true;
            return PublicResult(request, "dispatching", "dispatch-unknown");
        }
        JsonObject document;
        // When the journal fails, the request is rejected and nothing is dispatched.
        try { document = await journal.Transaction(Write); }
        catch { return PublicResult(request, "rejected", "journal-unavailable"); }
        // When no dispatch was committed, the transaction's reply is returned as it is.
        if (!dispatch) return document;
        // If the hook or the provider throws, the record stays dispatching and the caller gets
        // outcome-unknown.
        try
        {
            await beforeDispatch(AllowedNow);
            // Permission is checked again after the hook. A retired scope is recorded as a
            // rejected outcome.
            outcome = AllowedNow()
                ? await provider.Dispatch(action, AllowedNow)
                : new(false, "scope-retired");
        }
        catch { return PublicResult(request, "outcome-unknown", "dispatch-unknown"); }
        try
        {
            // The second transaction matches the record by both operation id and scope hash.
            return await journal.Transaction(document =>
            {
                var existing = Records(document).OfType<JsonObject>()
                    .FirstOrDefault(row => JsJson.Str(row["operationId"]) == operationId
                        && JsJson.Str(row["scopeHash"]) == scopeHash);
                // A record that was removed, or has left dispatching in the meantime, is not
                // overwritten.
                if (existing == null || JsJson.Str(existing["state"]) != "dispatching")
                    return PublicResult(request, "outcome-unknown", "dispatch-unknown");
                existing["state"] = outcome.Accepted ? "accepted" : "rejected";
                existing["reason"] = outcome.Reason?.DeepClone();
                existing["updatedAtMs"] = now();
                return ResultOf(request, existing);
            });
        }
        catch { return PublicResult(request, "outcome-unknown", "dispatch-unknown"); }
    }
}
