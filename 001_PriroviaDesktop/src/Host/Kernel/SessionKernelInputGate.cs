using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>SessionKernelInputGate: admits bound data-channel input frames.
/// A frame has version 1, type "Input", the binding's sessionId/generation/nonce,
/// a safe integer sequence, and an operation {kind, body}. Frames run through
/// one ordered chain. Sequences already seen are acknowledged and never
/// reapplied. Motion is latest pose only: a valid later same-source pointer
/// move under an unchanged input boundary acks the pending motion at once and
/// replaces the queued operation.</summary>
public sealed class SessionKernelInputGate
{
    /// <summary>
    /// How long ordered input stays refused after an ordered frame fails or is refused, in the
    /// units of now(). For example, a barrier armed at 1000 ms refuses ordered frames until 6000
    /// ms.
    /// </summary>
    public const double BarrierMs = 5000;

    private readonly SessionKernelInputBinding binding;
    private readonly Func<bool> allowed;
    private readonly Func<SessionKernelInputOperation, Func<bool>, Task<bool>> apply;
    private readonly Func<object?> inputBoundary;
    private readonly Func<double> now;
    private double highest;
    private int pending;
    private QueuedInput? queuedMotion;
    private double? barrierSince;
    private Task tail = Task.CompletedTask;

    public SessionKernelInputGate(
        SessionKernelInputBinding binding,
        Func<bool> allowed,
        Func<SessionKernelInputOperation, Func<bool>, Task<bool>> apply,
        Func<object?>? inputBoundary = null,
        Func<double>? now = null)
    {
        this.binding = binding;
        this.allowed = allowed;
        this.apply = apply;
        this.inputBoundary = inputBoundary ?? (() => null);
        this.now = now ?? (() => MonoClock.NowMs);
    }

    public bool OrderedInputBlocked => BarrierActive();

    private sealed class QueuedInput
    {
        public required string Payload;
        public required object? Boundary;
        public required TaskCompletionSource<JsonObject?> Resolve;
        public (double Sequence, string SourceId, double Epoch)? Motion;
    }

    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(
        new[]
        {
            "physical-key", "keyboard-heartbeat", "release-keys", "pointer-move", "pointer-delta", "pointer",
            "pointer-button", "drag", "wheel", "shortcut", "text",
        },
        StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> OrderedKinds = new HashSet<string>(
        new[] { "text", "physical-key", "shortcut", "pointer-button" }, StringComparer.Ordinal);
    private static readonly string[] EnvelopeKeys =
        { "version", "type", "sessionId", "generation", "nonce", "sequence", "operation" };

    private bool BarrierActive()
    {
        // A clock that throws, runs backwards or yields a non-finite age keeps the barrier up. A
        // NaN start from a failed arm never expires by time, only through a delivered
        // release-keys.
        if (barrierSince is not double since) return false;
        double age;
        try { age = now() - since; } catch { return true; }
        if (!double.IsFinite(age) || age < 0 || age < BarrierMs) return true;
        barrierSince = null;
        return false;
    }

    private void ArmBarrier()
    {
        // Re-arming while active keeps the first start time, so repeated failures do not extend
        // the barrier.
        if (BarrierActive()) return;
        try { barrierSince = now(); } catch { barrierSince = double.NaN; }
    }

    /// <summary>Validates a bound input frame and queues it for ordered dispatch.
    /// <para>The returned task resolves with an InputAck whose "applied" field
    /// reports whether the operation was delivered to the desktop, or with
    /// <see langword="null"/> when the frame is oversized, malformed, or the
    /// queue is full. A queued motion replaced by a later pose is acknowledged
    /// at once. Sequences the host has already seen are acknowledged without a
    /// second dispatch.</para></summary>
    public Task<JsonObject?> Receive(string payload)
    {
        // Clearing the coalescing target means a later move never replaces a pose queued before a
        // rejected frame.
        if (HostJs.ByteLength(payload) > 16384) { queuedMotion = null; return Task.FromResult<JsonObject?>(null); }
        object? boundary;
        // A boundary provider that throws rejects the frame and also ends coalescing.
        try { boundary = inputBoundary(); } catch { queuedMotion = null; return Task.FromResult<JsonObject?>(null); }
        var identity = MotionIdentity(payload);
        var queuedIdentity = queuedMotion?.Motion;
        // Replacement needs the same boundary, source and epoch and a strictly later sequence.
        // Anything else queues the frame as a new one.
        if (identity is { } motion && queuedIdentity is { } queuedPose
            && boundary == queuedMotion!.Boundary
            && motion.Sequence > queuedPose.Sequence
            && motion.SourceId == queuedPose.SourceId
            && motion.Epoch == queuedPose.Epoch)
        {
            var queued = queuedMotion;
            // The replaced pose is acked at once with applied false, under its own sequence.
            queued!.Resolve.TrySetResult(Ack(queuedPose.Sequence));
            queued.Payload = payload;
            queued.Motion = identity;
            queued.Resolve = KernelLoop.Deferred<JsonObject?>();
            return queued.Resolve.Task;
        }
        // Any frame that does not coalesce ends the chance to replace the earlier motion, which
        // keeps motion from jumping past other input.
        queuedMotion = null;
        // At most 32 frames are in flight. Beyond that the frame gets null and nothing is queued.
        if (pending >= 32) return Task.FromResult<JsonObject?>(null);
        var frame = new QueuedInput { Payload = payload, Boundary = boundary, Resolve = KernelLoop.Deferred<JsonObject?>(), Motion = identity };
        var resolve = frame.Resolve;
        // Only a recognised motion frame can become a later replacement target.
        queuedMotion = identity is null ? null : frame;
        pending++;
        // Each frame chains on the previous tail, so dispatch order follows receive order.
        var tailBefore = tail;
        tail = Run(tailBefore, frame);
        return resolve.Task;
    }

    private async Task Run(Task previousTail, QueuedInput queued)
    {
        // Input frames run as one asynchronous chain. Always run a new frame
        // in a later continuation, even when its predecessor is already
        // complete, so a receive call never dispatches synchronously.
        await Task.Yield();
        // A faulted predecessor must never strand this one.
        try { await previousTail; } catch { }
        try
        {
            // Once its dispatch begins, the frame can no longer be replaced by a later pose.
            if (ReferenceEquals(queuedMotion, queued)) queuedMotion = null;
            var dispatch = Dispatch(queued.Payload, queued.Boundary);
            queued.Payload = ""; // Releases the accepted frame once it is dispatched.
            JsonObject? ack = null;
            // A desktop adapter fault must not strand the receive chain:
            // every frame already queued behind this one still deserves its ack.
            try { ack = await dispatch; } catch { }
            queued.Resolve.TrySetResult(ack);
        }
        finally
        {
            // The decrement sits in finally, so a failing frame still frees its slot for the queue
            // limit.
            pending--;
        }
    }

    private JsonObject Ack(double sequence) => new()
    {
        ["version"] = 1,
        ["type"] = "InputAck",
        ["sessionId"] = binding.SessionId,
        ["generation"] = binding.Generation,
        ["nonce"] = binding.Nonce,
        ["sequence"] = sequence,
        ["applied"] = false,
    };

    /// <summary>The bound-envelope predicate shared by <see cref="Dispatch"/>
    /// and <see cref="MotionIdentity"/>, so the two admit exactly the same family.</summary>
    private bool Envelope(JsonObject value) =>
        HostJs.Exact(value, EnvelopeKeys)
        && HostJs.Is(value["version"], 1)
        && HostJs.Is(value["type"], "Input")
        && HostJs.Is(value["sessionId"], binding.SessionId)
        && HostJs.Is(value["generation"], binding.Generation)
        && HostJs.Is(value["nonce"], binding.Nonce)
        && JsJson.IsSafeInteger(JsJson.Num(value["sequence"]));

    /// <summary>Recognises a valid latest-pose motion frame with a sequence
    /// above the highest seen. Exact structure and field types are required;
    /// <c>sourceEpoch</c> must be <c>0</c> or a positive safe integer and both
    /// normalized coordinates must lie in [0, 1].</summary>
    private (double Sequence, string SourceId, double Epoch)? MotionIdentity(string payload)
    {
        if (!HostJs.TryParse(payload, out var parsed) || parsed is not JsonObject value
            || !Envelope(value)
            || !(JsJson.Num(value["sequence"]) is double s && s > highest)
            || value["operation"] is not JsonObject operation
            || !HostJs.Exact(operation, ["kind", "body"])
            || !HostJs.Is(operation["kind"], "pointer-move")
            || operation["body"] is not JsonObject body
            || !HostJs.Exact(body, ["sourceId", "sourceEpoch", "normalizedX", "normalizedY"])
            || JsJson.Str(body["sourceId"]) is not { } sourceId
            || !(JsJson.Num(body["sourceEpoch"]) is double epoch && JsJson.IsSafeInteger(epoch) && epoch >= 0)
            || !(JsJson.Num(body["normalizedX"]) is double x && double.IsFinite(x) && x is >= 0 and <= 1)
            || !(JsJson.Num(body["normalizedY"]) is double y && double.IsFinite(y) && y is >= 0 and <= 1))
            return null;
        return (JsJson.Num(value["sequence"])!.Value, sourceId, JsJson.Num(body["sourceEpoch"])!.Value);
    }

    /// <summary>Validates and applies one queued frame. Returns its ack, or
    /// <see langword="null"/> when the frame is malformed.</summary>
    private async Task<JsonObject?> Dispatch(string payload, object? boundary)
    {
        // Dispatch accepts any kind from Kinds and any sequence of at least 1. Replay is judged
        // below against highest rather than rejected as malformed.
        if (!HostJs.TryParse(payload, out var parsed) || parsed is not JsonObject value
            || !Envelope(value)
            || !(JsJson.Num(value["sequence"]) is >= 1)
            || value["operation"] is not JsonObject operation
            || !HostJs.Exact(operation, ["kind", "body"])
            || !Kinds.Contains(JsJson.JsString(operation["kind"]))
            || operation["body"] is not JsonObject body)
            return null;
        var ack = Ack(JsJson.Num(value["sequence"])!.Value);
        var sequenceNumber = JsJson.Num(value["sequence"])!.Value;
        // An already-seen sequence is acked as not applied and never dispatched again.
        if (sequenceNumber <= highest) return ack;
        var kind = JsJson.JsString(operation["kind"]);
        var ordered = OrderedKinds.Contains(kind);
        // When authority is refused, highest is not advanced, so the same sequence can still apply
        // later.
        if (!allowed())
        {
            // A revoked ordered operation can retain keyboard/button ownership.
            // Refuse later ordered input until the barrier expires or a
            // delivered key release clears it.
            if (ordered) ArmBarrier();
            return ack;
        }
        // From here the sequence counts as consumed, even when the barrier or a boundary change
        // refuses it.
        highest = sequenceNumber;
        if (ordered && BarrierActive())
        {
            return ack;
        }
        // The check is passed to apply so the adapter can recheck authority and boundary during
        // delivery.
        bool IsCurrent() => allowed() && boundary == inputBoundary();
        if (!IsCurrent())
        {
            // A changed input boundary or revoked authority leaves exposed
            // ownership unknown, so a refused ordered frame arms the barrier.
            if (ordered) ArmBarrier();
            return ack;
        }
        // The body is deep-cloned so the adapter never holds nodes of the parsed frame. An adapter
        // fault counts as not applied.
        try { ack["applied"] = await apply(new SessionKernelInputOperation(kind, (JsonObject)body.DeepClone()), IsCurrent); }
        catch { ack["applied"] = false; }
        // A failed ordered delivery may leave keys or buttons held, so it arms the barrier.
        if (ordered && !ack["applied"]!.GetValue<bool>()) ArmBarrier();
        // Only observed delivery establishes that exposed ownership was released.
        else if (kind == "release-keys" && ack["applied"]!.GetValue<bool>()) barrierSince = null;
        return ack;
    }
}
