/*
 * Checks service-command envelopes for one bound session and answers each accepted one with a
 * ServiceReply that echoes its sequence and lane. Receive checks the size, the JSON shape, the key
 * set and the session identity, and drops replayed or overlapping requests. It then routes by lane
 * to the preview, terminal, power, composition, transfer or clipboard handling. Each lane checks
 * its capability both before and after awaiting its handler, so a permission lost mid-call leaves
 * the reply failed. Clipboard image state, its expiry timer and its scope live in fields shared
 * across calls, and Dispose retires the gate.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using static Prirovia.Desktop.Host.HostJs;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// When an optional owner or the preview delegate is null, its lane answers with the failure reply.
/// </summary>
public sealed class SessionKernelServiceGate(SessionKernelInputBinding binding, IKernelServiceProtocol protocol,
    Func<string, bool> allowed, KernelServiceHandlers handlers, KernelPowerOwner? powerOwner = null,
    KernelTerminalOwner? terminalOwner = null, Func<JsonNode?, Func<bool>, Task<JsonObject>>? preview = null)
{
    /// <summary>
    /// MaxBytes limits both the incoming text and the serialized outgoing reply.
    /// </summary>
    public const int MaxBytes = 65536; static readonly string[] Lanes = { "transfer", "clipboard", "composition", "power", "terminal", "preview" };
    /// <summary>
    /// highest is the largest sequence accepted so far, and requestActive marks a Receive that is
    /// awaiting a handler.
    /// </summary>
    readonly IClipboardImageReceiver images = protocol.CreateClipboardReceiver(); double highest; bool retired, requestActive;
    /// <summary>
    /// imageTimer holds the action returned by KernelLoop.Timeout and is invoked before it is
    /// replaced or cleared. imageScope is the clipboard check captured when an image begins.
    /// </summary>
    Action? imageTimer; Func<bool>? imageScope;

    /// <summary>
    /// retired is set first, so Allowed checks in requests still in flight fail. Exceptions from
    /// detaching terminals are swallowed.
    /// </summary>
    public void Dispose() { retired = true; ClearImage(); handlers.CloseComposition?.Invoke(); if (terminalOwner is not null) try { handlers.DetachTerminals?.Invoke(terminalOwner.SessionKey); } catch { } }
    void ClearImage() { imageTimer?.Invoke(); imageTimer = null; imageScope = null; images.Clear(); }
    /// <summary>
    /// A deadline 1000 ms away gives a 1000 ms timeout, and a deadline already past is clamped to 1
    /// ms. With no deadline, no timer is set and the image scope is dropped.
    /// </summary>
    void ScheduleImageExpiry() { imageTimer?.Invoke(); imageTimer = null; if (images.DeadlineAt() is double deadline) imageTimer = Prirovia.Desktop.Kernel.KernelLoop.Timeout(ClearImage, Math.Max(1, deadline - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())); else imageScope = null; }
    public async Task<JsonObject?> Receive(string text)
    {
        // A null return means no reply at all: retired, oversize, unparsable or non-object input.
        if (retired || ByteLength(text) > MaxBytes || !TryParse(text, out JsonNode? root) || root is not JsonObject envelope) return null;
        string? lane = JsJson.JsString(envelope["lane"]); string rawLane = JsJson.Str(envelope["lane"]);
        // The transfer, terminal and preview lanes carry no sourceEpoch, while the other lanes
        // must carry one.
        bool preEvidence = rawLane is "transfer" or "terminal" or "preview";
        var keys = new List<string> { "version", "type", "sessionId", "generation", "nonce", "sequence", "lane", "payload" };
        keys.AddRange(preEvidence ? Array.Empty<string>() : new[] { "sourceEpoch" });
        var keyNames = keys.ToArray();
        // sequence, and sourceEpoch where it is required, must be safe integers of at least 1.
        // Identity fields must match the binding.
        if (!Is(envelope["version"], 1) || !Is(envelope["type"], "ServiceCommand") || !Lanes.Contains(lane) || !Exact(envelope, keyNames) || !Is(envelope["sessionId"], binding.SessionId) || !Is(envelope["generation"], binding.Generation) || !Is(envelope["nonce"], binding.Nonce) || !JsJson.IsSafeInteger(JsJson.Num(envelope["sequence"])) || JsJson.Num(envelope["sequence"]) < 1 || !preEvidence && (!JsJson.IsSafeInteger(JsJson.Num(envelope["sourceEpoch"])) || JsJson.Num(envelope["sourceEpoch"]) < 1)) return null;
        // The reply starts as a failure with an empty result, and every early return below sends
        // it unchanged.
        var reply = new JsonObject { ["version"] = 1, ["type"] = "ServiceReply", ["sessionId"] = binding.SessionId, ["generation"] = binding.Generation, ["nonce"] = binding.Nonce, ["sequence"] = envelope["sequence"]!.DeepClone(), ["lane"] = envelope["lane"]!.DeepClone(), ["ok"] = false, ["result"] = new JsonObject() };
        // Replays are rejected: sequence 5 after a highest of 5 or 7 fails. highest moves before
        // the busy check, so a request rejected as overlapping still uses up its sequence.
        double sequence = (double)(JsJson.Num(envelope["sequence"])!); if (sequence <= highest) return reply; highest = sequence;
        // A request arriving while an earlier one is still awaiting gets the failure reply.
        if (requestActive) return reply;
        requestActive = true;
        // NaN stands in for lanes without sourceEpoch.
        double observedSource = JsJson.Num(envelope["sourceEpoch"]) ?? double.NaN;
        bool Allowed(string capability) => !retired && allowed(capability);
        // A missing scope delegate counts as denied.
        bool ScopeAllowed(string capability, Func<bool>? scope) => Allowed(capability) && (scope?.Invoke() ?? false);
        bool ViewAllowed() => Allowed("visual.view");
        try
        {
            if (rawLane == "preview")
            {
                if (preview is null || !ViewAllowed()) return reply;
                // The handler gets ViewAllowed so it can re-check while it works, and the check is
                // repeated once it returns.
                JsonObject value = await preview(envelope["payload"], ViewAllowed);
                if (!ViewAllowed()) return reply;
                reply["result"] = value.DeepClone(); reply["ok"] = true;
            }
            else if (rawLane == "terminal")
            {
                if (terminalOwner is null || handlers.Terminal is null) return reply;
                // The terminal payload is parsed before the permission check.
                JsonObject? payload = protocol.ParseTerminalRequest(envelope["payload"]); if (payload is null) return reply;
                if (!ViewAllowed()) return reply;
                JsonObject value = await handlers.Terminal(payload, terminalOwner, ViewAllowed);
                if (!ViewAllowed()) return reply;
                reply["result"] = value.DeepClone(); reply["ok"] = true;
            }
            else if (rawLane == "power")
            {
                if (powerOwner is null) return reply;
                // All four parsers read the same payload, and the first non-null result in the
                // order availability, extras, wake, power is used.
                JsonObject? availability = protocol.ParsePowerAvailabilityRequest(envelope["payload"]), extras = protocol.ParsePowerExtrasRequest(envelope["payload"]), wake = protocol.ParseWakeSendRequest(envelope["payload"]), power = protocol.ParsePowerRequest(envelope["payload"]);
                JsonObject? parsed = availability ?? extras ?? wake ?? power;
                if (parsed is null) return reply;
                string sourceId = JsJson.JsString(parsed["sourceId"])!;
                Func<bool>? powerScope = handlers.PowerScope?.Invoke(sourceId, observedSource);
                // The capability depends on which parsers matched, with power tested first. Wake
                // maps to system.wake and anything else to visual.view.
                string capability = power is not null ? protocol.PowerCapability(JsJson.JsString(power["action"])) : wake is not null ? "system.wake" : "visual.view";
                bool SourceAllowed() => ScopeAllowed(capability, powerScope);
                if (!SourceAllowed()) return reply;
                // If the matched request kind has no handler, the reply stays failed.
                if (availability is not null && handlers.PowerAvailable is not null)
                {
                    JsonObject value = await handlers.PowerAvailable(SourceAllowed);
                    if (!SourceAllowed()) return reply;
                    reply["result"] = value.DeepClone(); reply["ok"] = true;
                }
                else if (extras is not null && handlers.PowerExtras is not null)
                {
                    JsonObject value = await handlers.PowerExtras(SourceAllowed);
                    if (!SourceAllowed()) return reply;
                    reply["result"] = value.DeepClone(); reply["ok"] = true;
                }
                else if (wake is not null && handlers.WakeSend is not null)
                {
                    JsonObject value = await handlers.WakeSend(wake, SourceAllowed);
                    if (!SourceAllowed()) return reply;
                    reply["result"] = value.DeepClone(); reply["ok"] = true;
                }
                else if (power is not null && handlers.Power is not null)
                {
                    JsonObject value = await handlers.Power(power, SourceAllowed, binding, observedSource, powerOwner);
                    if (!SourceAllowed()) return reply;
                    reply["result"] = value.DeepClone(); reply["ok"] = true;
                }
            }
            else if (rawLane == "composition")
            {
                // The payload must be an object with a string sourceId.
                if (envelope["payload"] is not JsonObject payload || JsJson.Str(payload["sourceId"]) is not { } sourceId) return reply;
                Func<bool>? compositionScope = handlers.CompositionScope?.Invoke(sourceId, observedSource);
                bool CompositionAllowed() => ScopeAllowed("input.control", compositionScope);
                if (!CompositionAllowed() || handlers.Composition is null) return reply;
                JsonObject value = await handlers.Composition(payload, CompositionAllowed);
                if (!CompositionAllowed()) return reply;
                reply["result"] = value.DeepClone(); reply["ok"] = true;
            }
            else if (rawLane == "transfer")
            {
                JsonObject value = protocol.ValidateTransferRequest(envelope["payload"]);
                // A transfer request gets ok true, but its result is the transfer failure
                // "capability-required" built from the validated request.
                reply["result"] = protocol.TransferFailure(value, "capability-required"); reply["ok"] = true;
            }
            else
            {
                // A pending image is dropped once the scope captured at its begin frame no longer
                // holds.
                if (imageScope is not null && !imageScope()) ClearImage();
                JsonObject? payload = protocol.ParseClipboardFrame(envelope["payload"]);
                // Frames of type clipboard-image-result are refused on this path.
                if (payload is null || JsJson.Str(payload["type"]) == "clipboard-image-result") return reply;
                string sourceId = JsJson.JsString(payload["sourceId"])!;
                Func<bool>? clipboardScope = handlers.ClipboardScope?.Invoke(sourceId, observedSource);
                bool ClipboardAllowed() => ScopeAllowed("clipboard.write", clipboardScope);
                // A denial also discards any partial image.
                if (!ClipboardAllowed() || handlers.Clipboard is null) { ClearImage(); return reply; }
                images.Expire();
                // The binding key joins the sourceId and the epoch, so source "a" at epoch 3 gives
                // "a:3".
                ClipboardOutcome result = images.Accept(payload, new ClipboardSessionBinding(binding.SessionId, sourceId, sourceId + ":" + JsJson.NumberToString(observedSource), true));
                // A begin frame stores ClipboardAllowed as imageScope, and later frames of that
                // image are checked against it.
                if (result.Kind == "accepted") { if (JsJson.Str(payload["type"]) == "clipboard-image-begin") imageScope = ClipboardAllowed; reply["result"] = new JsonObject { ["accepted"] = true }; reply["ok"] = true; }
                else if (result.Kind == "result") { reply["result"] = new JsonObject { ["frame"] = result.Result!.DeepClone() }; reply["ok"] = true; }
                else
                {
                    // Any other outcome is handled as a commit that carries a Binding and a Png.
                    ScheduleImageExpiry();
                    JsonObject commitBinding = result.Binding!;
                    // Current holds only while permission and image scope hold, the active
                    // transferId still matches this commit and the deadline has not passed. It is
                    // also handed to the handler.
                    bool Current() => ClipboardAllowed() && (imageScope?.Invoke() ?? false) && JsJson.Str(images.ActiveBinding()?["transferId"]) == JsJson.Str(commitBinding["transferId"]) && (images.DeadlineAt() ?? 0) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    bool written = false;
                    // A handler exception counts as not written.
                    try { if (Current() && protocol.PngDimensionsAllowed(result.Png!)) written = await handlers.Clipboard!(result.Png!, Current); } catch { }
                    // FinishCommit is told of success only if the write happened and permission
                    // still holds.
                    JsonObject? terminal = images.FinishCommit(commitBinding, written && ClipboardAllowed());
                    if (ClipboardAllowed() && terminal is not null) { reply["result"] = new JsonObject { ["frame"] = terminal.DeepClone() }; reply["ok"] = true; }
                }
                // The timer is rescheduled from the receiver's current deadline.
                ScheduleImageExpiry();
            }
        }
        catch { }
        finally { requestActive = false; }
        // Exceptions are swallowed by the catch above, leaving whatever the reply holds. An
        // oversize reply is swapped for a failure copy that keeps the header.
        return ByteLength(JsJson.Stringify(reply)) <= MaxBytes ? reply : WithFailure(reply);
    }
    /// <summary>
    /// The reply is cloned, so the original object is left unchanged.
    /// </summary>
    static JsonObject WithFailure(JsonObject reply) { var failed = (JsonObject)reply.DeepClone(); failed["ok"] = false; failed["result"] = new JsonObject(); return failed; }
}
