/*
 * Outgoing kernel commands are checked against a fixed grammar and mapped to a capability that
 * must be authorized. Each one is then stamped with the session binding and a per-lane sequence,
 * sent on a control or service transport, and completed when Receive accepts a matching reply.
 * Pending requests live in two sequence-keyed maps. Each entry's Finish closure runs at most once:
 * it removes the entry, cancels its timer, disposes its cancellation registration and settles the
 * caller's task. Retire sets a flag that turns away later requests and replies, and finishes every
 * pending request with "retired".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Media;

/// <summary>
/// The kernel-only lane discipline.  It validates before a lane exists, serializes commands authored by
/// this kernel, binds replies by sequence, and releases every authority edge when the channel is
/// retired.
/// </summary>
public sealed partial class KernelCommandChannel : IKernelCommandRequester
{
    /// <summary>
    /// 2^53 - 1, the largest integer a double holds exactly; it caps the binding generation, source
    /// epochs and both lane sequences.
    /// </summary>
    private const double MaxSafe = 9.007_199_254_740_991e15;
    private readonly KernelCommandChannelOptions options;
    private readonly KernelCommandBinding binding;
    private readonly Func<double> now;
    /// <summary>
    /// Takes a callback and a delay in milliseconds, and returns an action that cancels that
    /// callback.
    /// </summary>
    private readonly Func<Action, double, Action> schedule;
    /// <summary>
    /// The last sequence used on each lane, so the next request uses this value plus one and the
    /// first request on a lane is 1.
    /// </summary>
    private long controlSequence;
    private long serviceSequence;
    private bool retired;
    /// <summary>
    /// Set once a codec-h264 request is dispatched; while it is set, further codec-h264 requests
    /// are rejected as unavailable.
    /// </summary>
    private bool codecRecoverySent;
    /// <summary>
    /// Pending requests keyed by their lane sequence; a reply is matched by looking its sequence up
    /// in the map for its lane.
    /// </summary>
    private readonly SortedDictionary<long, Pending> control = new();
    private readonly SortedDictionary<long, Pending> service = new();

    public KernelCommandChannel(KernelCommandChannelOptions options)
    {
        var source = options.Binding;
        // The binding needs a session id and nonce of 1 to 512 characters and a generation above
        // zero and within MaxSafe; otherwise construction throws.
        if (source is null || string.IsNullOrEmpty(source.SessionId) || source.SessionId.Length > 512
            || string.IsNullOrEmpty(source.Nonce) || source.Nonce.Length > 512
            || source.Generation <= 0 || source.Generation > MaxSafe)
        {
            throw new KernelCommandException("invalid-command");
        }

        // The with expression makes a copy, so the channel keeps its own binding value instead of
        // the instance held by the options.
        binding = source with { };
        this.options = options;
        now = options.Now ?? (static () => MonoClock.NowMs);
        schedule = options.Schedule ?? DefaultSchedule;
    }

    public KernelCommandBinding Binding => binding;
    public int PendingCount => control.Count + service.Count;

    /// <summary>
    /// A MediaLoop context schedules the callback itself. Otherwise a one-shot timer is used, with
    /// a negative delay clamped to zero. The callback is posted back to the context captured at
    /// scheduling time, or run on the timer thread if there was none. The cancelled flag is read
    /// when the callback is about to run, so cancelling after the timer fired but before the posted
    /// callback runs still suppresses it.
    /// </summary>
    private static Action DefaultSchedule(Action callback, double delayMs)
    {
        if (SynchronizationContext.Current is MediaLoop loop)
        {
            return loop.Schedule(callback, delayMs).Cancel;
        }

        var context = SynchronizationContext.Current;
        var cancelled = false;
        var timer = new Timer(_ =>
        {
            if (context is null) { if (!cancelled) { callback(); } return; }
            context.Post(_ => { if (!cancelled) { callback(); } }, null);
        }, null, TimeSpan.FromMilliseconds(Math.Max(0, delayMs)), Timeout.InfiniteTimeSpan);
        return () =>
        {
            cancelled = true;
            timer.Dispose();
        };
    }

    /// <summary>
    /// Retired is read both before and after the callback, so a Retire that happens during the
    /// check still denies. An exception from the callback counts as a denial.
    /// </summary>
    private bool Authorized(string capability, KernelCommandSource source)
    {
        if (retired)
        {
            return false;
        }

        try { return options.IsAuthorized(capability, source) && !retired; }
        catch { return false; }
    }

    /// <summary>Fail closed without a transport edge.</summary>
    public void Retire()
    {
        retired = true;
        // Values are copied with ToList because each Finish removes its own entry, and removing
        // from a SortedDictionary while enumerating it would throw.
        foreach (var map in new[] { control, service })
        {
            foreach (var pending in map.Values.ToList())
            {
                pending.Finish(null, new KernelCommandException("retired"));
            }
        }
    }

    public Task<KernelCommandReply> RequestAsync(JsonNode command, KernelCommandSource source, KernelCommandRequestOptions requestOptions = null)
    {
        // Continuations run asynchronously, so a caller awaiting this task does not run inline
        // inside Finish, which may be called from Receive, a timer or a cancellation callback.
        var result = new TaskCompletionSource<KernelCommandReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cancellation = requestOptions?.Signal ?? CancellationToken.None;
        // Every failure is reported as a faulted task rather than a synchronous throw, so callers
        // handle errors in one place.
        Task<KernelCommandReply> Reject(string code)
        {
            result.TrySetException(new KernelCommandException(code));
            return result.Task;
        }

        if (retired)
        {
            return Reject("retired");
        }

        if (cancellation.IsCancellationRequested)
        {
            return Reject("cancelled");
        }

        // The source id must have 1 to 80 characters and the epoch must be above zero and within
        // MaxSafe.
        if (source is null || string.IsNullOrEmpty(source.SourceId) || source.SourceId.Length > 80
            || source.SourceEpoch <= 0 || source.SourceEpoch > MaxSafe)
        {
            return Reject("invalid-command");
        }

        // Preserve the exact source observed at this boundary after it passes the kernel grammar.
        source = new KernelCommandSource(source.SourceId, source.SourceEpoch);
        // The timeout defaults to 5000 ms and must be a whole number from 1 to 15000; for example
        // 2500.5 or 20000 is rejected.
        var timeoutMs = requestOptions?.TimeoutMs ?? 5000.0;
        if (!JsNumber.IsSafeInteger(timeoutMs) || timeoutMs <= 0 || timeoutMs > 15_000)
        {
            return Reject("invalid-command");
        }

        JsonNode parsedCommand;
        try
        {
            // Serializing and reparsing yields a detached copy of the command, caps the text at
            // 65,536 characters, and turns anything that cannot be serialized into
            // invalid-command.
            var payload = JsJson.Stringify(command);
            if (payload.Length > 65_536)
            {
                return Reject("invalid-command");
            }

            parsedCommand = JsJson.Parse(payload);
        }
        catch
        {
            return Reject("invalid-command");
        }

        if (parsedCommand is not JsonObject raw || !ValidCommand(raw, source))
        {
            return Reject("invalid-command");
        }

        var type = JsJson.Str(raw["type"]);
        // ServiceCommand travels on the service lane; Input and ViewCommand travel on the control
        // lane.
        var lane = type == "ServiceCommand" ? "service" : "control";
        var serviceLane = type == "ServiceCommand" ? JsJson.Str(raw["lane"]) : null;
        var payloadObject = raw["payload"] as JsonObject;
        string capability;
        // ValidCommand has already limited service lanes to composition, clipboard and power, so
        // the final else branch is reached only by clipboard frames. For power, an availability
        // query needs only visual.view, a restart action needs system.restart, and any other
        // action needs system.shutdown.
        if (type == "Input" || serviceLane == "composition")
        {
            capability = "input.control";
        }
        else if (type == "ViewCommand" && JsJson.Str(raw["command"]) == "privacy-screen")
        {
            capability = "input.control";
        }
        else if (type == "ViewCommand")
        {
            capability = "visual.view";
        }
        else if (serviceLane == "power")
        {
            capability = JsJson.Str(payloadObject["type"]) == "power.availability"
                ? "visual.view"
                : JsJson.Str(payloadObject["action"]) == "restart"
                    ? "system.restart"
                    : "system.shutdown";
        }
        else
        {
            capability = "clipboard.write";
        }

        if (!Authorized(capability, source))
        {
            return Reject("unauthorized");
        }

        // A missing transport, or one whose ReadyState is not "open", makes the request fail as
        // unavailable without being queued.
        var transport = lane == "control" ? options.Control : options.Service;
        var map = lane == "control" ? control : service;
        if (transport is null || transport.ReadyState != "open")
        {
            return Reject("unavailable");
        }

        var codecRecovery = type == "ViewCommand" && JsJson.Str(raw["command"]) == "codec-h264";
        if (codecRecovery && codecRecoverySent)
        {
            return Reject("unavailable");
        }

        // Codec-h264 entries are left out of the count and bypass this limit. The control lane
        // allows 32 other outstanding requests and the service lane allows 1. For example, with 32
        // control requests pending, a 33rd input fails with backpressure, but a first codec-h264
        // request still proceeds.
        var serviceCount = map.Values.Count(p => JsJson.Str(p.Command["type"]) != "ViewCommand" || JsJson.Str(p.Command["command"]) != "codec-h264");
        if (!codecRecovery && serviceCount >= (lane == "control" ? 32 : 1))
        {
            return Reject("backpressure");
        }

        var nextSequence = lane == "control" ? controlSequence : serviceSequence;
        // When a lane's sequence has reached MaxSafe, it cannot advance without losing precision,
        // so the whole channel is retired.
        if (nextSequence >= MaxSafe)
        {
            Retire();
            return Reject("retired");
        }

        // The sequence is committed to the lane counter only after every check passes, so a
        // rejected request does not use up a number.
        var sequence = nextSequence + 1;
        // The bound copy carries the envelope fields sent on the wire. The unmodified raw object
        // is kept as the pending command that replies are checked against.
        var bound = (JsonObject)raw.DeepClone();
        bound["version"] = 1;
        bound["sessionId"] = binding.SessionId;
        bound["generation"] = binding.Generation;
        bound["nonce"] = binding.Nonce;
        bound["sequence"] = sequence;
        if (type == "ServiceCommand")
        {
            bound["sourceEpoch"] = source.SourceEpoch;
        }

        var text = JsJson.Stringify(bound);
        var bytes = Encoding.UTF8.GetByteCount(text);
        // The limit applies to UTF-8 bytes after binding: 2,048 for ViewCommand, 16,384 for Input
        // and 65,536 for service commands.
        if (bytes > (type == "ViewCommand" ? 2_048 : lane == "control" ? 16_384 : 65_536))
        {
            return Reject("invalid-command");
        }

        var buffered = transport.BufferedAmount;
        // The transport's queued bytes plus this message must stay within 65,536 for codec
        // recovery, 131,072 for control and 262,144 for service. For example, 130,000 queued plus
        // a 2,000-byte control message makes 132,000, which fails with backpressure. A non-finite
        // or negative buffered amount is also treated as backpressure.
        if (!double.IsFinite(buffered) || buffered < 0 || buffered + bytes > (codecRecovery ? 65_536 : lane == "control" ? 131_072 : 262_144))
        {
            return Reject("backpressure");
        }

        // Authorization is checked again immediately before the request is registered, so a denial
        // here still leaves no entry in the map and no sequence used.
        if (!Authorized(capability, source))
        {
            return Reject("unauthorized");
        }

        if (cancellation.IsCancellationRequested)
        {
            return Reject("cancelled");
        }

        // Whichever of reply, timeout, cancellation, send failure or retirement calls Finish first
        // settles the request; later calls return at once.
        var settled = false;
        // A placeholder until schedule returns the real cancel action; it lets Finish call
        // cancelTimer safely at any point.
        var cancelTimer = new Action(() => { });
        var registration = default(CancellationTokenRegistration);
        var pending = new Pending { Command = raw, Source = source, Capability = capability };
        pending.Finish = (reply, error) =>
        {
            if (settled)
            {
                return;
            }

            settled = true;
            map.Remove(sequence);
            cancelTimer();
            registration.Dispose();
            if (error is not null)
            {
                result.TrySetException(error);
            }
            else
            {
                result.TrySetResult(reply);
            }
        };
        cancelTimer = schedule(() => pending.Finish(null, new KernelCommandException("timeout")), timeoutMs);
        var sentAt = now();
        pending.SentAt = sentAt;
        // Receive also compares the clock with this deadline, so a late reply is refused even if
        // the timer has not fired yet.
        pending.Deadline = sentAt + timeoutMs;
        map[sequence] = pending;
        if (cancellation.CanBeCanceled)
        {
            // If the token was cancelled after the earlier check, Register runs the callback at
            // once, and the request settles as cancelled while its sequence is still committed
            // below.
            registration = cancellation.Register(() => pending.Finish(null, new KernelCommandException("cancelled")));
        }

        if (lane == "control")
        {
            controlSequence = sequence;
        }
        else
        {
            serviceSequence = sequence;
        }

        if (codecRecovery)
        {
            codecRecoverySent = true;
        }

        try
        {
            // A throwing Send settles the request as send-failed; its sequence stays consumed.
            transport.Send(text);
        }
        catch
        {
            pending.Finish(null, new KernelCommandException("send-failed"));
        }

        // Dispatch is reported only for a request still in flight after Send; the operation kind
        // is reported only for Input.
        if (!settled)
        {
            var observed = options.ObserveDispatch;
            if (observed is not null)
            {
                var operation = type == "Input" ? JsJson.Str(((JsonObject)raw["operation"])["kind"]) : null;
                try { observed(new KernelCommandDispatch(type, lane, sequence, sentAt, operation)); }
                catch { /* Telemetry is passive and cannot perturb the command lane. */ }
            }
        }

        return result.Task;
    }

    /// <summary>
    /// Returns true only when the reply completes a pending request. Anything rejected before
    /// Finish is called leaves the request pending until its timeout or a later valid reply.
    /// </summary>
    public bool Receive(string lane, object raw)
    {
        if (retired || (lane != "control" && lane != "service") || raw is not string data)
        {
            return false;
        }

        var limit = lane == "control" ? 16_384 : 65_536;
        // A string's UTF-8 byte count is never smaller than its character count, so the Length
        // test is a cheap early rejection ahead of the exact byte count.
        if (data.Length > limit || Encoding.UTF8.GetByteCount(data) > limit)
        {
            return false;
        }

        JsonNode parsed;
        try
        {
            parsed = JsJson.Parse(data);
        }
        catch
        {
            return false;
        }

        // The envelope must repeat this channel's binding exactly and carry a sequence that
        // Positive accepts.
        if (parsed is not JsonObject envelope
            || JsJson.Num(envelope["version"]) != 1
            || JsJson.Str(envelope["sessionId"]) != binding.SessionId
            || JsJson.Num(envelope["generation"]) != binding.Generation
            || JsJson.Str(envelope["nonce"]) != binding.Nonce
            || !Positive(envelope["sequence"]))
        {
            return false;
        }

        var map = lane == "control" ? control : service;
        var sequence = JsJson.Num(envelope["sequence"]);
        // A sequence that has already settled, belongs to the other lane or was never sent has no
        // entry and is ignored.
        if (!map.TryGetValue((long)sequence!.Value, out var pending))
        {
            return false;
        }

        // If the capability was revoked after sending, the pending request fails as unauthorized
        // instead of receiving the reply.
        if (!Authorized(pending.Capability, pending.Source))
        {
            pending.Finish(null, new KernelCommandException("unauthorized"));
            return false;
        }

        if (now() >= pending.Deadline)
        {
            pending.Finish(null, new KernelCommandException("timeout"));
            return false;
        }

        var request = pending.Command;
        var requestType = JsJson.Str(request["type"]);
        // A reply is the expected type, the exact envelope, the source-bound lane, a boolean ok,
        // and a result which is empty on every failure.  This prevents a healthy connection from
        // turning malformed remote input into an uncaught command exception.
        if (requestType == "Input")
        {
            // An input acknowledgement has exactly these seven keys, and applied must be a
            // boolean.
            if (JsJson.Str(envelope["type"]) != "InputAck"
                || !Exact(envelope, "version", "type", "sessionId", "generation", "nonce", "sequence", "applied")
                || JsJson.Bool(envelope["applied"]) is null)
            {
                return false;
            }
        }
        else
        {
            // A ServiceReply must also echo the request's lane. On ok the result must pass
            // ValidResult; on failure the result must be an empty object.
            if (JsJson.Str(envelope["type"]) != (requestType == "ViewCommand" ? "ViewReply" : "ServiceReply")
                || !Exact(envelope, ["version", "type", "sessionId", "generation", "nonce", "sequence", "ok", "result", ..requestType == "ServiceCommand" ? new[] { "lane" } : Array.Empty<string>()])
                || requestType == "ServiceCommand" && !StrictEqual(envelope, "lane", request, "lane")
                || JsJson.Bool(envelope["ok"]) is not { } replyOk
                || envelope["result"] is not JsonObject resultObject
                || (replyOk ? !ValidResult(pending, resultObject) : resultObject.Count > 0))
            {
                return false;
            }
        }

        if (!Authorized(pending.Capability, pending.Source))
        {
            pending.Finish(null, new KernelCommandException("unauthorized"));
            return false;
        }

        // The round trip is measured before Finish runs, so it does not include completion work.
        var measuredRoundTrip = now() - pending.SentAt;
        pending.Finish(new KernelCommandReply(envelope), null);
        // A host clock estimate is not operator input, and its cadence must not evict measurements.
        var passive = requestType == "ViewCommand" && JsJson.Str(request["command"]) is "host-timing" or "cursor-state";
        // Only finite, non-negative round trips of non-passive commands reach the observer.
        var observed = options.ObserveRoundTrip;
        if (observed is not null && !passive && double.IsFinite(measuredRoundTrip) && measuredRoundTrip >= 0)
        {
            try { observed(new KernelCommandRoundTrip(requestType, measuredRoundTrip)); }
            catch { /* Telemetry failure may not perturb the channel. */ }
        }

        return true;
    }

    private sealed class Pending
    {
        public required JsonObject Command;
        public required KernelCommandSource Source;
        public required string Capability;
        public double Deadline;
        public double SentAt;
        /// <summary>
        /// The no-op default is replaced in RequestAsync before the entry is added to a map.
        /// </summary>
        public Action<KernelCommandReply, KernelCommandException> Finish = (_, _) => { };
    }

    private static bool Exact(JsonObject value, params string[] names)
    {
        // The grammar is an exact object set; ordering is immaterial but extra or absent
        // keys are rejected rather than being ignored as an alternate format.
        var left = string.Join(",", value.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal));
        // A name repeated in the list can never match, because an object's keys are unique.
        var right = string.Join(",", names.OrderBy(key => key, StringComparer.Ordinal));
        return left == right;
    }

    /// <summary>
    /// The command grammar, checked before a command is bound to the session: each type and
    /// command has its exact key set, and every field that names a source names the requesting
    /// source.
    /// </summary>
    private static bool ValidCommand(JsonObject raw, KernelCommandSource source)
    {
        switch (JsJson.Str(raw["type"]))
        {
            case "Input":
                // Input names its source inside the operation body; no text may hold a lone
                // surrogate, which UTF-8 cannot carry.
                return Exact(raw, "type", "operation") && raw["operation"] is JsonObject operation
                    && Exact(operation, "kind", "body") && InputKinds.Contains(JsJson.Str(operation["kind"]) ?? "")
                    && operation["body"] is JsonObject body && SameSource(body, source)
                    && body.All(pair => JsJson.Str(pair.Value) is not { } text || !LoneSurrogate(text));
            case "ServiceCommand":
                // The service lane is one of composition, clipboard or power; composition text
                // must belong to the requesting source and contain no lone surrogate.
                return Exact(raw, "type", "lane", "payload") && raw["payload"] is JsonObject payload
                    && JsJson.Str(raw["lane"]) switch
                    {
                        "composition" => Exact(payload, "sourceId", "compositionId", "revision", "text", "final")
                            && JsJson.Str(payload["sourceId"]) == source.SourceId
                            && CompositionId().IsMatch(JsJson.Str(payload["compositionId"]) ?? "")
                            && Positive(payload["revision"]) && JsJson.Bool(payload["final"]) is not null
                            && JsJson.Str(payload["text"]) is { } text && !LoneSurrogate(text),
                        "clipboard" => ClipboardFrame(payload, source),
                        "power" => RemotePowerContract.ParseRequest(payload) is not null
                            || RemotePowerContract.ParseAvailabilityRequest(payload) is not null,
                        _ => false
                    };
            case "ViewCommand":
                var command = JsJson.Str(raw["command"]);
                // Commands without arguments carry only type and command. Those carrying sourceId
                // and sourceEpoch must match the requester exactly; select-source and its group
                // check only the form of the id.
                return command switch
                {
                    "host-timing" or "network-status" or "codec-h264" or "media-state" or "displays" or "sources"
                        => Exact(raw, "type", "command"),
                    "capture-cursor" => Exact(raw, "type", "command", "captureCursor") && JsJson.Bool(raw["captureCursor"]) is not null,
                    "media-feedback" => Exact(raw, "type", "command", "receiver") && MediaPerf.ParseReceiver(raw["receiver"]) is not null,
                    "media-profile" => Exact(raw, "type", "command", "profile")
                        && (MediaPolicy.IsProfileV2Shape(raw["profile"]) ? MediaPolicy.ParseProfileV2(raw["profile"]) is not null : Profile(raw["profile"]!)),
                    "select-display" => Exact(raw, "type", "command", "sourceId") && KernelDisplayContract.IsDisplaySourceId(JsJson.Str(raw["sourceId"])),
                    "select-source" or "thumbnail" or "focused-input" or "magic-button-focus" or "input-context"
                        => Exact(raw, "type", "command", "sourceId") && SourceId(raw["sourceId"]!),
                    "applications" or "wallpaper" => Exact(raw, "type", "command", "sourceId", "sourceEpoch") && SameSource(raw, source),
                    "frame-application" => Exact(raw, "type", "command", "sourceId", "sourceEpoch", "applicationId")
                        && SameSource(raw, source) && ApplicationId().IsMatch(JsJson.Str(raw["applicationId"]) ?? ""),
                    "fit-application" => Exact(raw, "type", "command", "sourceId", "sourceEpoch", "applicationId", "viewWidth", "viewHeight")
                        && SameSource(raw, source) && ApplicationId().IsMatch(JsJson.Str(raw["applicationId"]) ?? "")
                        && Positive(raw["viewWidth"]!) && Positive(raw["viewHeight"]!),
                    "privacy-screen" => Exact(raw, "type", "command", "sourceId", "sourceEpoch", "enabled")
                        && SameSource(raw, source) && JsJson.Bool(raw["enabled"]) is not null,
                    "cursor-state" => Exact(raw, "type", "command", "sourceId", "sourceEpoch", "after")
                        && SameSource(raw, source) && KernelCursorState.ValidId(JsJson.Str(raw["after"])!, true),
                    _ => false
                };
            default:
                return false;
        }
    }

    /// <summary>One frame of a clipboard image transfer: begin, a base64 chunk, or commit.</summary>
    private static bool ClipboardFrame(JsonObject payload, KernelCommandSource source)
    {
        // Every frame carries these keys, with schema version 1, the requester's source id, a
        // positive request id and a well-formed transfer id.
        string[] bound = ["type", "schemaVersion", "sourceId", "requestId", "transferId"];
        if (JsJson.Num(payload["schemaVersion"]) != 1 || JsJson.Str(payload["sourceId"]) != source.SourceId
            || !Positive(payload["requestId"]!) || !TransferId().IsMatch(JsJson.Str(payload["transferId"]) ?? "")) return false;
        return JsJson.Str(payload["type"]) switch
        {
            "clipboard-image-begin" => Exact(payload, [.. bound, "mimeType", "totalBytes", "totalChunks", "sha256"])
                && JsJson.Str(payload["mimeType"]) == "image/png" && Positive(payload["totalBytes"]!)
                && Positive(payload["totalChunks"]!) && Sha256().IsMatch(JsJson.Str(payload["sha256"]) ?? ""),
            "clipboard-image-chunk" => Exact(payload, [.. bound, "chunkIndex", "dataBase64"])
                && JsJson.Num(payload["chunkIndex"]) is >= 0 and var index && JsJson.IsSafeInteger(index)
                && JsJson.Str(payload["dataBase64"]) is { Length: > 0 } data && Base64().IsMatch(data),
            "clipboard-image-commit" => Exact(payload, bound),
            _ => false
        };
    }

    /// <summary>
    /// The result of a successful reply, where the grammar fixes it: the codec fallback names
    /// H264, a cursor capture echoes the request, a selection names a source and its epoch, and a
    /// cursor state belongs to the requesting source. Other results are read by their callers.
    /// </summary>
    private static bool ValidResult(Pending pending, JsonObject result)
    {
        // Only view replies have fixed result shapes; any other request type passes here.
        var request = pending.Command;
        if (JsJson.Str(request["type"]) != "ViewCommand") return true;
        return JsJson.Str(request["command"]) switch
        {
            "codec-h264" => Exact(result, "codec") && JsJson.Str(result["codec"]) == "H264",
            "capture-cursor" => Exact(result, "captureCursor") && StrictEqual(result, "captureCursor", request, "captureCursor"),
            "select-source" or "select-display" => Exact(result, "sourceId", "sourceEpoch")
                && SourceId(result["sourceId"]!) && Positive(result["sourceEpoch"]!),
            "cursor-state" => KernelCursorState.Parse(result, pending.Source, JsJson.Str(request["after"])!) is not null,
            _ => true
        };
    }

    /// <summary>
    /// The operation kind of an Input command must be one of these names.
    /// </summary>
    private static readonly HashSet<string> InputKinds = new()
    {
        "physical-key", "keyboard-heartbeat", "release-keys", "pointer-move", "pointer-delta",
        "pointer", "pointer-button", "drag", "wheel", "shortcut", "text",
    };

    /// <summary>
    /// The quality names accepted by the older two-field media profile.
    /// </summary>
    private static readonly string[] Qualities = { "auto", "smooth", "clear", "2k", "4k", "1080p", "adaptive" };

    /// <summary>
    /// For example, 3 passes; 0, -1, a string or a missing value fails, and so does any value
    /// JsJson.IsSafeInteger rejects.
    /// </summary>
    private static bool Positive(JsonNode value)
    {
        var number = JsJson.Num(value);
        return number is not null && JsJson.IsSafeInteger(number) && number.Value > 0;
    }

    /// <summary>
    /// The same limit of 1 to 80 characters that RequestAsync applies to the requester's id.
    /// </summary>
    private static bool SourceId(JsonNode value)
    {
        var text = JsJson.Str(value);
        return text is not null && text.Length > 0 && text.Length <= 80;
    }

    /// <summary>
    /// Both the id and the epoch must match; an object missing either key does not match.
    /// </summary>
    private static bool SameSource(JsonObject a, KernelCommandSource b)
        => JsJson.Str(a["sourceId"]) == b.SourceId && JsJson.Num(a["sourceEpoch"]) == b.SourceEpoch;

    private static bool StrictEqual(JsonObject a, string ka, JsonObject b, string kb)
    {
        // A key absent on both sides counts as equal; absent on only one side does not.
        var present = a.TryGetPropertyValue(ka, out var left);
        var other = b.TryGetPropertyValue(kb, out var right);
        if (!present || !other)
        {
            return present == other;
        }

        // A JSON null equals only another JSON null.
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        if (left is not JsonValue || right is not JsonValue)
        {
            return false;
        }

        // Values are compared only within the same kind, so the string "1" never equals the number
        // 1.
        var stringValue = JsJson.Str(left);
        if (stringValue is not null)
        {
            return JsJson.Str(right) == stringValue;
        }

        var number = JsJson.Num(left);
        if (number is not null)
        {
            return JsJson.Num(right) == number;
        }

        var boolean = JsJson.Bool(left);
        if (boolean is not null)
        {
            return JsJson.Bool(right) == boolean;
        }

        // An object or array is not a command primitive; identity is not transferable language truth.
        return false;
    }

    /// <summary>
    /// Lowercase hex in 8-4-4-4-12 groups; \z anchors at the true end, whereas $ would also accept
    /// a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CompositionId();
    /// <summary>
    /// The prefix "clipboard_" followed by 12 to 96 letters, digits, underscores or hyphens.
    /// </summary>
    [GeneratedRegex(@"^clipboard_[A-Za-z0-9_-]{12,96}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TransferId();
    [GeneratedRegex(@"^[a-f0-9]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256();
    /// <summary>
    /// Whole four-character groups with optional final padding; for example "QQ==" matches, but
    /// "QQ=" does not.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Base64();
    /// <summary>
    /// The prefix "app:" followed by exactly 36 lowercase hex digits or hyphens, in any
    /// arrangement.
    /// </summary>
    [GeneratedRegex(@"^app:[0-9a-f-]{36}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ApplicationId();

    private static bool LoneSurrogate(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var code = (int)text[index];
            if (code is >= 0xd800 and <= 0xdbff)
            {
                if (index + 1 < text.Length && text[index + 1] is >= (char)0xdc00 and <= (char)0xdfff)
                {
                    index++;
                }
                else
                {
                    return true;
                }
            }
            else if (code is >= 0xdc00 and <= 0xdfff)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The older profile shape has exactly quality and maxFps; maxFps must be 15, 30 or 60.
    /// </summary>
    private static bool Profile(JsonNode value)
    {
        return value is JsonObject profile
            && Exact(profile, "quality", "maxFps")
            && Qualities.Contains(JsJson.JsString(profile["quality"]))
            && JsJson.Num(profile["maxFps"]) is var fps
            && fps is 15 or 30 or 60;
    }
}
