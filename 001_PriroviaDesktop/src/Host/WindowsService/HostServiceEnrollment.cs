/*
 * Enrolls a local machine service as an unattended host by running a fixed exchange over the
 * ports: it creates or restores a short-lived intent and persists it. It asks the service to
 * prepare that intent and waits for a receipt carrying the service's public key. It signs a 90-day
 * delegation certificate for that key, persists and registers the certificate, then commits a
 * machine enrollment document and polls until the service reports it installed. Every request
 * carries an increasing sequence number that the reply must echo. On any failure it tries to
 * disable the service's copy and cancel the certificate, and reports whether recovery is still
 * needed.
 */
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed partial class HostServiceEnrollment
{
    /// <summary>
    /// Exact key set an intent must have, used both for new intents and for ones restored from
    /// recovery; extra or missing keys are rejected.
    /// </summary>
    private static readonly string[] IntentKeys = ["schemaVersion", "delegationId", "hostDeviceId", "rootFingerprint", "nonce", "issuedAtMs", "expiresAtMs"];
    private readonly JsonObject identity;
    private readonly string accountId, signalOrigin;
    private readonly HostServiceEnrollmentPorts ports;
    private readonly JsonNode? restoredCertificate;
    private JsonObject? certificate;
    /// <summary>
    /// Counts requests sent by this instance; it is never reset, so retries and status polls all
    /// use it up.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Memoized run, so repeated calls to Run share one execution.
    /// </summary>
    private Task<string>? work;
    public JsonObject Intent { get; }
    [GeneratedRegex("^hostdelegate_[a-f0-9]{32}\\z")] private static partial Regex DelegationId();
    [GeneratedRegex("^[a-f0-9]{64}\\z")] private static partial Regex Hex64();
    internal static string Canonical(JsonNode value) => JsJson.Canonical(value);
    internal static string Sha256Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Hash of the canonical intent; the service reports the same value as intentDigestSha256, and
    /// equality with it is how ownership of the service's pending enrollment is decided.
    /// </summary>
    public static string IntentDigest(JsonNode intent) => Sha256Hex(Canonical(intent));
    private static JsonObject Exact(JsonNode? value, string[] keys) => value is JsonObject o && JsJson.HasExactKeys(o, keys) ? o : throw new InvalidOperationException("enrollment-shape");
    /// <summary>
    /// Accepts a reply only if it has exactly these keys, echoes the request's sequence number, has
    /// boolean committed and disabled flags, and has accountDataRead and privateKeyExported
    /// explicitly false. Each digest must be absent/null or 64 lowercase hex characters.
    /// </summary>
    public static JsonObject ParseReply(JsonNode? value, double sequence)
    {
        var o = Exact(value, ["type","sequence","receipt","intentDigestSha256","installedDigestSha256","committed","disabled","accountDataRead","privateKeyExported"]);
        if (!HostJs.Is(o["type"], "prirovia.host-service-install") || JsJson.Num(o["sequence"]) != sequence || JsJson.Bool(o["committed"]) is null || JsJson.Bool(o["disabled"]) is null || JsJson.Bool(o["accountDataRead"]) != false || JsJson.Bool(o["privateKeyExported"]) != false || !IsOptionalDigest(o["intentDigestSha256"]) || !IsOptionalDigest(o["installedDigestSha256"])) throw new InvalidOperationException("enrollment-reply");
        return o;
    }
    public HostServiceEnrollment(JsonObject identity, string accountId, string signalOrigin, HostServiceEnrollmentPorts ports, JsonObject? recovery = null)
    {
        this.identity = (JsonObject)identity.DeepClone(); this.accountId = accountId; this.signalOrigin = signalOrigin; this.ports = ports;
        // With no injected clock the server clock is compared with local time; with an injected
        // clock both arguments are the same local value.
        double local = Now(); double now = IssueTime(local, ports.Clock is null ? ServerClock.NowMs() : local);
        // A fresh intent lasts 600,000 ms (10 minutes) from its issue time and gets a random
        // 32-byte nonce; a recovered intent is cloned as stored.
        JsonNode? source = recovery is null
            ? new JsonObject { ["schemaVersion"] = 1, ["delegationId"] = $"hostdelegate_{Guid.NewGuid():N}", ["hostDeviceId"] = this.identity["deviceId"]!.DeepClone(), ["rootFingerprint"] = this.identity["publicKeyFingerprintSha256"]!.DeepClone(), ["nonce"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), ["issuedAtMs"] = now, ["expiresAtMs"] = now + 600_000d }
            : recovery["intent"]?.DeepClone();
        var intent = Exact(source, IntentKeys);
        // New and recovered intents pass the same checks: it must belong to this identity, and its
        // window must be exactly 10 minutes. An intent issued after the local now is refused.
        if (!HostJs.Is(intent["schemaVersion"], 1d) || JsJson.Str(intent["delegationId"]) is not { } delegation || !DelegationId().IsMatch(delegation) || JsJson.Str(intent["hostDeviceId"]) != JsJson.Str(this.identity["deviceId"]) || JsJson.Str(intent["rootFingerprint"]) != JsJson.Str(this.identity["publicKeyFingerprintSha256"]) || JsJson.Str(intent["nonce"]) is not { } nonce || !Hex64().IsMatch(nonce) || !JsJson.IsSafeInteger(JsJson.Num(intent["issuedAtMs"])) || !JsJson.IsSafeInteger(JsJson.Num(intent["expiresAtMs"])) || JsJson.Num(intent["expiresAtMs"]) - JsJson.Num(intent["issuedAtMs"]) != 600_000 || JsJson.Num(intent["issuedAtMs"]) > local) throw new InvalidOperationException("enrollment-recovery-invalid");
        Intent = intent; restoredCertificate = recovery?["certificate"]?.DeepClone();
    }
    private double Now() => (ports.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))();
    /// <summary>
    /// Takes the earlier of the two clocks, floored to a whole millisecond, e.g. local 1000.7 and
    /// service 990.2 give 990; a non-finite service time falls back to the local value unchanged.
    /// </summary>
    internal static double IssueTime(double localNowMs, double serviceNowMs) => double.IsFinite(serviceNowMs) ? Math.Floor(Math.Min(localNowMs, serviceNowMs)) : localNowMs;
    /// <summary>
    /// Called around every await so a run stops once the ports report it stale or the intent's
    /// expiresAtMs has been reached.
    /// </summary>
    private void Current() { if (!ports.IsCurrent() || Now() >= JsJson.Num(Intent["expiresAtMs"])) throw new InvalidOperationException("enrollment-retired"); }
    /// <summary>
    /// The number is consumed before sending, so a failed request still counts toward the cap of
    /// 64.
    /// </summary>
    private async Task<JsonObject> Request(string operation, JsonNode? payload = null)
    { int current = ++sequence; if (current > 64) throw new InvalidOperationException("enrollment-request-limit"); return ParseReply(await ports.Machine(Canonical(new JsonObject { ["sequence"] = current, ["operation"] = operation, ["payload"] = payload?.DeepClone() })), current); }
    /// <summary>
    /// Polls status at most 24 times with 500 ms pauses (roughly 12 s plus request time); a
    /// disabled service ends the wait at once.
    /// </summary>
    private async Task<JsonObject> Until(Func<JsonObject, bool> check)
    { for (int i = 0; i < 24; i++) { Current(); var status = await Request("status"); Current(); if (JsJson.Bool(status["disabled"]) == true) throw new InvalidOperationException("enrollment-disabled"); if (check(status)) return status; await (ports.Wait?.Invoke(500) ?? Task.Delay(500)); } throw new InvalidOperationException("enrollment-readback-timeout"); }
    public Task<string> Run() => work ??= Execute();
    /// <summary>
    /// Snapshot that is persisted; certificate stays null until one is restored or issued.
    /// </summary>
    public JsonObject Recovery() => new() { ["intent"] = Intent.DeepClone(), ["certificate"] = certificate?.DeepClone() };
    private HostServiceDelegation.HostRoot Root() => new(accountId, JsJson.Str(identity["deviceId"])!, JsJson.Str(identity["publicKeySpkiBase64"])!);
    private async Task<string> Execute()
    {
        // requested marks that the service may hold state from us; owned marks that its pending
        // intent digest equals ours. The failure path uses both.
        string digest = IntentDigest(Intent); bool requested = false, owned = false;
        try
        {
            // Yield makes the rest of the body run asynchronously after Run has handed back its
            // task.
            await Task.Yield(); Current();
            // A restored certificate must verify against the owner root now and name this intent's
            // delegation, otherwise the recovery is refused.
            if (restoredCertificate is not null) { var restored = HostServiceDelegation.VerifyCertificate(restoredCertificate, Root(), Now()); if (JsJson.Str(restored["payload"]!["delegationId"]) != JsJson.Str(Intent["delegationId"])) throw new InvalidOperationException("enrollment-recovery-invalid"); certificate = restored; }
            // Persisting before the first request lets a later run resume even if the service
            // prepares and this process then dies.
            await ports.PersistRecovery(Recovery()); Current();
            requested = true; var current = await Request("status");
            // Prepare is sent only when the service holds no intent; if it holds a different one,
            // the ownership check below fails.
            if (current["intentDigestSha256"] is null) current = await Request("prepare", Intent);
            owned = JsJson.Str(current["intentDigestSha256"]) == digest; if (!owned) throw new InvalidOperationException("enrollment-foreign-intent");
            if (JsJson.Bool(current["disabled"]) == true) throw new InvalidOperationException("enrollment-disabled");
            // A committed service plus a known certificate means an earlier run got this far, so
            // the installed digest is checked against a freshly serialized document instead of
            // committing again.
            if (JsJson.Bool(current["committed"]) == true && certificate is not null)
            {
                var recovered = HostServiceOwnerClient.SerializeMachineEnrollment(signalOrigin, identity, certificate, accountId, Now());
                if (JsJson.Str(current["installedDigestSha256"]) != Sha256Hex(recovered)) throw new InvalidOperationException("enrollment-recovery-commit-mismatch");
                try { await Request("finish"); } catch { }
                return "enabled";
            }
            Current();
            var receipt = Exact((await Until(r => r["receipt"] is not null))["receipt"], ["schemaVersion", "intentDigestSha256", "delegationId", "servicePublicKeySpkiBase64"]);
            if (!HostJs.Is(receipt["schemaVersion"], 1d) || JsJson.Str(receipt["delegationId"]) != JsJson.Str(Intent["delegationId"]) || JsJson.Str(receipt["intentDigestSha256"]) != digest) throw new InvalidOperationException("enrollment-receipt");
            // Certificate validity runs from the intent's issue time, not from now: 90 days is
            // 7,776,000,000 ms, so an intent issued at 0 expires at 7776000000.
            double issueNow = Now(), issued = JsJson.Num(Intent["issuedAtMs"])!.Value;
            var payload = new JsonObject { ["schemaVersion"] = 1, ["purpose"] = "prirovia-unattended-host-delegation", ["delegationId"] = Intent["delegationId"]!.DeepClone(), ["accountId"] = accountId, ["hostDeviceId"] = identity["deviceId"]!.DeepClone(), ["servicePublicKeySpkiBase64"] = receipt["servicePublicKeySpkiBase64"]?.DeepClone(), ["serviceKeyAlgorithm"] = "ecdsa-p256-sha256", ["scope"] = "host-only", ["issuedAt"] = JsDate.ToIsoString(issued), ["expiresAt"] = JsDate.ToIsoString(issued + 90d * 24 * 60 * 60 * 1000) };
            string serialized = HostServiceDelegation.SerializePayload(payload, issueNow); Current();
            // A restored certificate is kept as is rather than re-signed; the next check makes
            // sure it names the service key from this receipt.
            certificate ??= HostServiceDelegation.VerifyCertificate(new JsonObject { ["payload"] = payload, ["signatureAlgorithm"] = "ed25519", ["signatureBase64"] = ports.SignOwnerPayload(serialized) }, Root(), issueNow);
            var issuedCertificate = certificate;
            if (JsJson.Str(issuedCertificate["payload"]!["servicePublicKeySpkiBase64"]) != JsJson.Str(receipt["servicePublicKeySpkiBase64"])) throw new InvalidOperationException("enrollment-recovery-key-mismatch");
            // Saved before registration so the signed certificate survives a crash between signing
            // and registering.
            await ports.PersistRecovery(Recovery()); Current();
            var registered = await ports.Register(issuedCertificate); Current();
            if (Canonical(registered) != Canonical(issuedCertificate)) throw new InvalidOperationException("enrollment-registration-mismatch");
            var document = JsJson.Parse(HostServiceOwnerClient.SerializeMachineEnrollment(signalOrigin, identity, issuedCertificate, accountId, Now()));
            // Commit errors are ignored because the readback below decides: it waits until the
            // service reports committed with the digest of this exact canonical document.
            try { await Request("commit", document); } catch { }
            string expected = Sha256Hex(Canonical(document)); Current();
            await Until(r => JsJson.Bool(r["committed"]) == true && JsJson.Str(r["installedDigestSha256"]) == expected); Current();
            try { await Request("finish"); } catch { }
            return "enabled";
        }
        catch
        {
            // No request was sent, so there is nothing on the service to undo.
            if (!requested) return "not-started";
            if (!owned) try { owned = JsJson.Str((await Request("status"))["intentDigestSha256"]) == digest; } catch { }
            // With no certificate there is nothing to cancel, so cancellation counts as done.
            bool disabled = false, cancelled = certificate is null;
            if (owned) try { disabled = JsJson.Bool((await Request("disable"))["disabled"]) == true; } catch { }
            if (certificate is not null) try { await ports.Cancel(certificate); cancelled = true; } catch { }
            try { await Request("finish"); } catch { }
            // "disabled" only when the service copy was disabled and the certificate (if any) was
            // cancelled; otherwise state may remain and recovery is required.
            return disabled && cancelled ? "disabled" : "recovery-required";
        }
    }
    /// <summary>
    /// Null passes; otherwise the node must be a string value of exactly 64 lowercase hex
    /// characters.
    /// </summary>
    internal static bool IsOptionalDigest(JsonNode? node) => node is null || node is JsonValue && JsJson.Str(node) is { } s && Hex64().IsMatch(s);
}
