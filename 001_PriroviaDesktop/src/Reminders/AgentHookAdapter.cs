/*
 * Turns validated hook handoffs from an agent program into program notifications. Start stores the
 * publish callback and reports whether the hook is installed. Enable must then set a cut-off time
 * before Receive forwards anything. Stop clears the callback, the cut-off and both dedupe tables.
 * Receive drops stale, duplicate or overflow events, then publishes a header whose id is a SHA-256
 * hash of session, kind and time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Resident;

namespace Prirovia.Desktop.Reminders;

public class AgentHookAdapter(string sourceIdentity, Func<JsonNode, bool> isHandoff, Func<bool> installed, Func<double> now) : IProgramNotificationAdapter
{
    /// <summary>
    /// The four windows are in milliseconds. Times up to 2000 ms in the future are tolerated rather
    /// than treated as stale.
    /// </summary>
    public const double MaxAgeMs = 10000;
    public const double DedupeMs = 10000;
    public const double ContinuedDedupeMs = 60000;
    public const double IdleAfterTurnEndMs = 600000;
    private const int DedupeTableMax = 256;

    private Action<ProgramNotificationHeader, ProgramNotificationContent>? onEvent;
    private double? since;
    /// <summary>
    /// recent keeps the last forward time per "session:kind", and turnEnds keeps the last turn end
    /// per session; both are capped at DedupeTableMax entries.
    /// </summary>
    private readonly Dictionary<string, double> recent = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> turnEnds = new(StringComparer.Ordinal);

    public Task<ProgramNotificationSourceStatus> Start(
        Action<ProgramNotificationHeader, ProgramNotificationContent> onEvent,
        Action<ProgramNotificationSourceStatus> onStopped)
    {
        Stop();
        var active = SafeInstalled();
        this.onEvent = onEvent;
        return Task.FromResult(new ProgramNotificationSourceStatus(active, "allowed"));
    }
    public void Enable(double since)
    {
        if (onEvent is null || !JsJson.IsSafeInteger(since)) throw new ProgramNotificationSourceException("program-source-unavailable");
        this.since = since;
    }
    public void Stop()
    {
        onEvent = null;
        since = null;
        recent.Clear();
        turnEnds.Clear();
    }

    public string Receive(JsonNode handoff)
    {
        if (!isHandoff(handoff)) return "invalid";
        var node = (JsonObject)handoff;
        if (onEvent is not { } publish || since is not { } marked) return "inactive";
        var at = now();
        var occurred = JsJson.Num(node["occurredAtMs"]).Value;
        var kind = JsJson.Str(node["kind"]);
        var session = JsJson.Str(node["sessionKey"]);
        var continued = JsJson.Bool(node["continued"]) == true;
        // With at = 50000, an event at 45000 passes, because 5000 is within MaxAgeMs. An event at
        // 39000 is stale, and so is any event at or before the Enable cut-off.
        if (occurred > at + 2000 || at - occurred > MaxAgeMs || occurred <= marked) return "stale";
        // Pruning runs before the lookups so that expired entries or entries from a clock jump
        // neither block events nor take table slots.
        foreach (var key in recent.ToList())
            if (at - key.Value > ContinuedDedupeMs || key.Value > at + 2000) recent.Remove(key.Key);
        foreach (var key in turnEnds.ToList())
            if (at - key.Value > IdleAfterTurnEndMs || key.Value > at + 2000) turnEnds.Remove(key.Key);
        // An awaiting-input event that follows a completed or failed turn in the same session
        // within IdleAfterTurnEndMs is suppressed.
        if (kind == "awaiting-input" && turnEnds.ContainsKey(session)) return "duplicate";
        var identity = session + ":" + kind;
        var window = continued ? ContinuedDedupeMs : DedupeMs;
        var last = recent.TryGetValue(identity, out var value) ? (double?)value : null;
        if (last is not null && at - last.Value <= window) return "duplicate";
        // A full table refuses only new identities; identities it already holds keep being
        // refreshed.
        if (last is null && recent.Count >= DedupeTableMax) return "busy";
        recent[identity] = at;
        if (kind is "turn-complete" or "turn-failed" && (turnEnds.ContainsKey(session) || turnEnds.Count < DedupeTableMax)) turnEnds[session] = at;
        // The same session, kind and time always hash to the same id, so a replayed event keeps
        // its id.
        var sourceId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{session}:{kind}:{JsJson.NumberToString(occurred)}")));
        publish(new ProgramNotificationHeader(sourceId, occurred, null, sourceIdentity),
            new ProgramNotificationContent(ProgramNotificationContract.AgentTitles[kind], null));
        return "forwarded";
    }
    private bool SafeInstalled() { try { return installed(); } catch (Exception) { return false; } }
}
