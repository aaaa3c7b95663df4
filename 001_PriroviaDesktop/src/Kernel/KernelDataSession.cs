/*
 * Runs one data session with a host device from start to close. StartAsync prepares the session
 * through the api and applies its lease. It then builds a peer, submits the offer and waits for
 * the service lane to open. Host events reach Receive through the subscription, and they run one
 * after another through a task chain that also carries local ICE submission. Every action checks a
 * lease with two clocks: expiry on the wall clock and deadline on the mono clock. RequestAsync
 * allows one service request at a time, and Close is idempotent and tears everything down.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Kernel;

public sealed class KernelDataSession : IKernelDataSession
{
    /// <summary>
    /// Lane numbers given to the peer: 0 carries control messages and 1 carries
    /// ServiceCommand/ServiceReply traffic.
    /// </summary>
    const int Control = 0, Service = 1;
    readonly DataSessionOptions options;
    readonly IKernelDataApi api;
    readonly KernelDataPeerFactory createPeer;
    readonly Func<double> wall, mono;
    KernelDataPrepared? prepared;
    IKernelDataPeer? connection;
    Action? unsubscribe;
    bool closed, answered, offerSent, serviceExists;
    /// <summary>
    /// Both values only move forward (see ApplyLease), and Authorized needs wall() &lt; expiry and
    /// mono() &lt; deadline.
    /// </summary>
    double expiry, deadline;
    long sequence;
    Pending? pending;
    /// <summary>
    /// localIce holds candidates until the offer is submitted and remoteIce holds them until the
    /// answer is applied. Each is capped at 128: local overflow closes the session, and remote
    /// overflow throws inside the chain, which also closes it.
    /// </summary>
    readonly List<JsonObject> localIce = [], remoteIce = [];
    string expiresAt = "";
    /// <summary>
    /// Completes when the service lane opens while the lease is valid. StartAsync awaits it, and
    /// Close faults it, so a start waiting here always finishes.
    /// </summary>
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Tail of a serial chain, so ICE submission and remote answer/ICE handling never overlap.
    /// </summary>
    Task tail = Task.CompletedTask;

    public KernelDataSession(DataSessionOptions options, IKernelDataApi api, KernelDataPeerFactory createPeer,
        string? requestId = null, Func<double>? wall = null, Func<double>? mono = null)
    {
        this.options = options;
        this.api = api;
        this.createPeer = createPeer;
        this.wall = wall ?? (() => MonoClock.WallMs);
        this.mono = mono ?? (() => MonoClock.NowMs);
        RequestId = requestId ?? Guid.NewGuid().ToString("D");
        // Reads the exception and attaches Forget so a faulted ready with no awaiter does not go
        // unobserved.
        _ = ready.Task.Exception;
        KernelLoop.Forget(ready.Task);
    }

    public string RequestId { get; }
    public IReadOnlyList<string> Capabilities => prepared?.Prepared.Capabilities ?? Array.Empty<string>();
    public SessionKernelBinding? Binding => prepared?.Prepared.Binding;
    public JsonObject? Plan => prepared?.Prepared.Plan;
    public PreviewAllowance? Preview => prepared?.Prepared.Preview;
    public bool Open => !closed && serviceExists && (connection?.ChannelOpen(Service) ?? false) && Authorized();
    public Task<IKernelPreviewChannel?> OpenPreviewChannelAsync(IKernelPreviewChannelEvents events) =>
        options.Purpose == "preview" && Open && connection is IKernelPreviewChannels channels
            ? channels.OpenPreviewAsync(events) : Task.FromResult<IKernelPreviewChannel?>(null);

    bool Authorized() => !closed && prepared is not null && wall() < expiry && mono() < deadline;

    /// <summary>
    /// Rejects a lease whose handle is not the prepared one, whose ExpiresAt is unparseable or
    /// already past, or whose remaining time is outside 1..900000 ms.
    /// </summary>
    void ApplyLease(string handle, string leaseExpiresAt, double remainingLeaseMs)
    {
        var expiryValue = JsDate.Parse(leaseExpiresAt ?? "");
        if (handle != prepared?.Prepared.Handle || !double.IsFinite(expiryValue) || expiryValue <= wall() ||
            !JsJson.IsSafeInteger(remainingLeaseMs) || remainingLeaseMs is < 1 or > 900000)
            throw new InvalidOperationException("kernel-data-lease-invalid");
        if (expiryValue > expiry) { expiry = expiryValue; expiresAt = leaseExpiresAt; }
        // Example: remaining 30000 with ExpiresAt 60000 ms ahead sets deadline to mono()+30000,
        // but only if that beats the current deadline.
        deadline = Math.Max(deadline, mono() + Math.Min(remainingLeaseMs, expiryValue - wall()));
    }

    NativeMediaAuthority Authority()
    {
        if (!Authorized()) throw new InvalidOperationException("kernel-data-lease-expired");
        // Remaining time is the smaller window: deadline-mono 20000 and expiry-wall 50000 give
        // 20000. The peer receives this method itself, so it reads the time on demand.
        return new NativeMediaAuthority(Math.Min(deadline - mono(), expiry - wall()), expiresAt);
    }

    void RejectReady(Exception error)
    {
        if (ready.TrySetException(error)) _ = ready.Task.Exception;
    }

    public async Task StartAsync(int timeoutMs = 45000)
    {
        // Closes as Unavailable if startup outlasts timeoutMs, and the finally block cancels it.
        // Close may therefore run mid-start, which is why closed is checked after each await.
        var startup = KernelLoop.Timeout(() => Close(DataSessionCloseReason.Unavailable), timeoutMs);
        // Receive ignores events until prepared is set.
        unsubscribe = api.OnDataSessionEvent(Receive);
        try
        {
            KernelDataPrepared value;
            try
            {
                value = options.Takeover
                    ? await api.PrepareDataSession(options.HostDeviceId, RequestId, options.Purpose, true)
                    : await api.PrepareDataSession(options.HostDeviceId, RequestId, options.Purpose, false);
            }
            catch (Exception error)
            {
                // Maps the error text to a close reason and passes notifyMain false, because no
                // handle exists yet to close on the host.
                Close(error.Message.Contains("session-busy", StringComparison.Ordinal) ? DataSessionCloseReason.Busy :
                    error.Message.Contains("preview-unsupported", StringComparison.Ordinal) ? DataSessionCloseReason.Unsupported :
                    DataSessionCloseReason.Unavailable, false);
                throw;
            }
            if (closed)
            {
                // Close ran during preparation, so the new handle is released on the host and the
                // start fails.
                KernelLoop.Forget(SafeClose(value.Prepared.Handle));
                throw new InvalidOperationException("kernel-data-retired");
            }
            prepared = value;
            // Must follow setting prepared, because ApplyLease compares the handle against it.
            ApplyLease(value.Prepared.Handle, value.Prepared.ExpiresAt, value.Prepared.RemainingLeaseMs);
            if (!value.Prepared.Capabilities.Contains("visual.view")) throw new InvalidOperationException("kernel-data-view-denied");
            var events = new KernelDataPeerEvents
            {
                ChannelOpened = Opened,
                ChannelClosed = _ => Close(DataSessionCloseReason.Unavailable),
                Message = (lane, text) => { if (lane == Control) ControlMessage(text); else ServiceMessage(text); },
                IceCandidate = LocalCandidate,
                Failed = () => Close(DataSessionCloseReason.Unavailable),
            };
            // PreviewStreams is true only for the "preview" purpose.
            var descriptor = value with { PreviewStreams = options.Purpose == "preview" };
            var peer = await createPeer(descriptor, Authority, events);
            if (closed) { peer.Close(); throw new InvalidOperationException("kernel-data-retired"); }
            connection = peer;
            serviceExists = true;
            var offer = await peer.CreateOfferAsync();
            if (!KernelDataSdp.OfferValid(offer)) throw new InvalidOperationException("kernel-data-offer-invalid");
            // Checks the lease again, since creating the peer and the offer took time.
            if (!Authorized()) throw new InvalidOperationException("kernel-data-lease-expired");
            await api.SubmitDataOffer(value.Prepared.Handle, offer);
            // Set before FlushIce, so later candidates flush at once; FlushIce sends those
            // buffered so far.
            offerSent = true;
            FlushIce();
            await ready.Task;
        }
        catch (Exception error)
        {
            // Faults ready before Close; if the session is already closed, Close does nothing.
            RejectReady(error);
            Close(DataSessionCloseReason.Unavailable);
            throw;
        }
        finally
        {
            startup();
        }
    }

    async Task SafeClose(string? handle)
    {
        try { await api.CloseDataSession(RequestId, handle); } catch { }
    }

    void Opened(int lane)
    {
        if (lane == Service)
        {
            // On the service lane, an expired lease leaves ready pending until Close or the
            // startup timeout.
            if (Authorized()) ready.TrySetResult();
            return;
        }
        // On the control lane, a DesktopReady message echoes the binding's sessionId, generation
        // and nonce; a send failure closes the session.
        var binding = prepared?.Prepared.Binding;
        if (binding is null || !Authorized()) return;
        try
        {
            connection!.Send(Control, JsJson.Stringify(new JsonObject
            {
                ["version"] = 1,
                ["type"] = "DesktopReady",
                ["sessionId"] = binding.SessionId,
                ["generation"] = binding.Generation,
                ["nonce"] = binding.Nonce,
                ["sourceEpoch"] = 1,
            }));
        }
        catch { Close(DataSessionCloseReason.Unavailable); }
    }

    void LocalCandidate(JsonObject? candidate)
    {
        if (closed) return;
        // Candidates the policy rejects are dropped silently; a null candidate skips the check and
        // is queued.
        if (candidate is not null && !KernelIceCandidatePolicy.Allowed(JsJson.Str(candidate["candidate"]))) return;
        if (localIce.Count >= 128) { Close(DataSessionCloseReason.Unavailable); return; }
        localIce.Add(candidate!);
        if (offerSent) FlushIce();
    }

    void Chain(Func<Task> step)
    {
        // ChainAsync catches step failures, so previous never faults and later steps still run
        // after an error closes the session.
        var previous = tail;
        tail = ChainAsync(previous, step);
    }

    async Task ChainAsync(Task previous, Func<Task> step)
    {
        await previous;
        try { await step(); } catch { Close(DataSessionCloseReason.Unavailable); }
    }

    void FlushIce()
    {
        var value = prepared;
        if (value is null) return;
        // Drains the queue one candidate per await and stops once closed. Candidates added during
        // an await are picked up by the same loop.
        Chain(async () =>
        {
            while (localIce.Count > 0 && !closed)
            {
                var candidate = localIce[0];
                localIce.RemoveAt(0);
                await api.SubmitDataIce(value.Prepared.Handle, candidate);
            }
        });
    }

    void Receive(DesktopKernelEvent e)
    {
        var value = prepared;
        // Events for another handle, or arriving before preparation or after close, are ignored.
        if (closed || value is null || e.Handle != value.Prepared.Handle) return;
        if (e.Type == "closed")
        {
            // The host already ended the session, so notifyMain is false. Only taken-over passes
            // ContinuedOn through.
            if (e.Reason == "taken-over") Close(DataSessionCloseReason.TakenOver, false, e.ContinuedOn);
            else if (e.Reason == "preview-replaced") Close(DataSessionCloseReason.Replaced, false);
            else Close(e.Reason == "expired" ? DataSessionCloseReason.Expired : DataSessionCloseReason.Unavailable, false);
            return;
        }
        if (e.Type == "lease")
        {
            // A renewal that fails validation closes the session.
            try { ApplyLease(e.Handle!, e.ExpiresAt!, e.RemainingLeaseMs); }
            catch { Close(DataSessionCloseReason.Unavailable); }
            return;
        }
        if (e.Type == "ice" && e.Candidate is not null && !KernelIceCandidatePolicy.Allowed(JsJson.Str(e.Candidate["candidate"]))) return;
        // Answer and ICE handling share the chain, so an answer is fully applied before any later
        // candidate.
        Chain(async () =>
        {
            var pc = connection;
            if (pc is null || closed) return;
            if (e.Type == "answer")
            {
                // A second answer or an invalid SDP throws, which closes the session through
                // ChainAsync.
                if (answered || !KernelDataSdp.AnswerValid(e.Sdp)) throw new InvalidOperationException("kernel-data-answer-invalid");
                await pc.SetAnswerAsync(e.Sdp!);
                answered = true;
                // Buffered candidates are applied after the answer, in arrival order.
                var queued = remoteIce.ToArray();
                remoteIce.Clear();
                foreach (var candidate in queued) await pc.AddIceCandidateAsync(candidate);
            }
            else if (e.Type == "ice")
            {
                if (!answered)
                {
                    if (remoteIce.Count >= 128) throw new InvalidOperationException("kernel-data-ice-overflow");
                    remoteIce.Add(e.Candidate!);
                }
                else await pc.AddIceCandidateAsync(e.Candidate);
            }
        });
    }

    static bool Same(JsonNode? node, string? text) => text is not null && JsJson.Str(node) == text;
    /// <summary>
    /// A missing or non-numeric node never matches, and neither does a null text in the overload
    /// above.
    /// </summary>
    static bool Same(JsonNode? node, double number) => JsJson.Num(node) is { } value && value == number;

    void ControlMessage(string raw)
    {
        // Oversized messages and messages whose sessionId, generation and nonce differ from the
        // binding are ignored. Parse and callback errors are swallowed.
        if (raw.Length > 16384) return;
        try
        {
            var binding = prepared?.Prepared.Binding;
            if (JsJson.Parse(raw) is not JsonObject value || binding is null || !Same(value["sessionId"], binding.SessionId) ||
                !Same(value["generation"], binding.Generation) || !Same(value["nonce"], binding.Nonce)) return;
            var type = JsJson.Str(value["type"]);
            // DesktopChanged and SourceClosed end the session; every other valid message goes to
            // OnControlMessage.
            if (type is "DesktopChanged" or "SourceClosed") Close(DataSessionCloseReason.Unavailable);
            else options.OnControlMessage?.Invoke(value);
        }
        catch { }
    }

    void ServiceMessage(string raw)
    {
        var request = pending;
        var binding = prepared?.Prepared.Binding;
        // A reply is only considered while a request is pending.
        if (request is null || binding is null || raw.Length > 65536 || !Authorized()) return;
        JsonNode? node;
        try { node = JsJson.Parse(raw); } catch { return; }
        // The reply must carry exactly these nine keys, match the pending sequence and lane, and
        // have an object result even when ok is false.
        if (node is not JsonObject value || !Same(value["version"], 1) || JsJson.Str(value["type"]) != "ServiceReply" ||
            !Same(value["sessionId"], binding.SessionId) || !Same(value["generation"], binding.Generation) ||
            !Same(value["nonce"], binding.Nonce) || !Same(value["sequence"], request.Sequence) ||
            !Same(value["lane"], request.Lane) || JsJson.Bool(value["ok"]) is not { } ok ||
            value["result"] is not JsonObject result ||
            !JsJson.HasExactKeys(value, "version", "type", "sessionId", "generation", "nonce", "sequence", "lane", "ok", "result")) return;
        // pending is cleared first, so the caller can issue the next request from its
        // continuation.
        pending = null;
        request.CancelTimer();
        if (ok) request.Completion.TrySetResult(result);
        else request.Completion.TrySetException(new InvalidOperationException("kernel-data-request-refused"));
    }

    /// <summary>
    /// Failures come back as faulted tasks, not thrown exceptions, and only one request may be in
    /// flight at a time.
    /// </summary>
    public Task<JsonObject> RequestAsync(string lane, JsonObject payload, long? sourceEpoch = null, int timeoutMs = 10000)
    {
        var completion = KernelLoop.Deferred<JsonObject>();
        var connection = this.connection;
        var binding = prepared?.Prepared.Binding;
        if (closed || connection is null || !connection.ChannelOpen(Service) || binding is null || !Authorized())
            return Task.FromException<JsonObject>(new InvalidOperationException("kernel-data-unavailable"));
        if (pending is not null) return Task.FromException<JsonObject>(new InvalidOperationException("kernel-data-busy"));
        // The power lane needs a sourceEpoch that is a safe integer of at least 1.
        if (lane == "power" && (sourceEpoch is null || !JsJson.IsSafeInteger(sourceEpoch.Value) || sourceEpoch.Value < 1))
            return Task.FromException<JsonObject>(new InvalidOperationException("kernel-data-source-required"));
        // The sequence is incremented before the size and backpressure checks, so a rejected
        // command still uses up a number.
        var next = ++sequence;
        var command = new JsonObject
        {
            ["version"] = 1,
            ["type"] = "ServiceCommand",
            ["sessionId"] = binding.SessionId,
            ["generation"] = binding.Generation,
            ["nonce"] = binding.Nonce,
            ["sequence"] = next,
            ["lane"] = lane,
            ["payload"] = payload.DeepClone(),
        };
        if (lane == "power") command["sourceEpoch"] = sourceEpoch;
        var text = JsJson.Stringify(command);
        // Rejects a command over 61440 UTF-8 bytes, or a send while more than 262144 is buffered
        // on the service lane.
        if (Encoding.UTF8.GetByteCount(text) > 61440 || connection.BufferedAmount(Service) > 262144)
            return Task.FromException<JsonObject>(new InvalidOperationException("kernel-data-backpressure"));
        // The sequence check keeps a late timer from failing a newer request. The timeout is
        // clamped to 1000..15000 ms: 500 becomes 1000 and 30000 becomes 15000.
        var cancel = KernelLoop.Timeout(() =>
        {
            if (pending?.Sequence != next) return;
            pending = null;
            completion.TrySetException(new InvalidOperationException("kernel-data-timeout"));
        }, Math.Min(15000, Math.Max(1000, timeoutMs)));
        // Stored before Send, so ServiceMessage can match the reply.
        pending = new Pending { Sequence = next, Lane = lane, Completion = completion, CancelTimer = cancel };
        try { connection.Send(Service, text); }
        catch
        {
            cancel();
            pending = null;
            completion.TrySetException(new InvalidOperationException("kernel-data-send-failed"));
        }
        return completion.Task;
    }

    public void Close(DataSessionCloseReason reason = DataSessionCloseReason.Closed)
    {
        Close(reason, true);
    }

    /// <summary>
    /// Order: fail the pending request, fault ready, unsubscribe, close the peer, tell the host
    /// only if notifyMain is set, then run OnClosed. Errors in these steps are swallowed.
    /// </summary>
    public void Close(DataSessionCloseReason reason, bool notifyMain, string? continuedOn = null)
    {
        if (closed) return;
        closed = true;
        var request = pending;
        pending = null;
        if (request is not null)
        {
            request.CancelTimer();
            request.Completion.TrySetException(new InvalidOperationException("kernel-data-closed"));
        }
        RejectReady(new InvalidOperationException("kernel-data-" + Name(reason)));
        try { unsubscribe?.Invoke(); } catch { }
        unsubscribe = null;
        try { connection?.Close(); } catch { }
        connection = null;
        serviceExists = false;
        if (notifyMain) KernelLoop.Forget(SafeClose(prepared?.Prepared.Handle));
        try { options.OnClosed(reason, reason == DataSessionCloseReason.TakenOver ? continuedOn : null); } catch { }
    }

    /// <summary>
    /// Supplies the suffix of "kernel-data-…" messages. Closed and any unlisted reason map to
    /// "closed".
    /// </summary>
    public static string Name(DataSessionCloseReason reason) => reason switch
    {
        DataSessionCloseReason.Unavailable => "unavailable",
        DataSessionCloseReason.Busy => "busy",
        DataSessionCloseReason.Expired => "expired",
        DataSessionCloseReason.TakenOver => "taken-over",
        DataSessionCloseReason.Replaced => "replaced",
        DataSessionCloseReason.Unsupported => "unsupported",
        _ => "closed",
    };

    /// <summary>
    /// The single outstanding service request, matched by Sequence and Lane. CancelTimer stops its
    /// timeout.
    /// </summary>
    sealed class Pending
    {
        public required long Sequence;
        public required string Lane;
        public required TaskCompletionSource<JsonObject> Completion;
        public required Action CancelTimer;
    }
}
