/*
 * Implements both ends of a one-request-at-a-time protocol over a pair of streams. The client
 * sends a request naming an operation and an account. The server runs it through a supplied
 * delegate and answers with a result frame carrying a state. While a non-read request runs, the
 * delegate can call back to the client through owner-call frames. The client carries these out
 * against an IHostServiceSettingsOwner and answers with owner-result frames. Each side passes
 * every incoming frame through the channel's Exact check with its expected field names and
 * correlates it with the current request; a retire frame makes any later server result for that
 * request "unavailable".
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>
/// Server side: it holds at most one active request and at most one outstanding owner call for it.
/// </summary>
public sealed class HostServiceSettingsServer {
    private readonly HostServiceSettingsChannel.Frames frames;
    /// <summary>
    /// Last accepted request sequence, kept as a double to match JSON numbers; starting at 0, the
    /// first request must carry 1 and the next 2.
    /// </summary>
    private double sequence;
    private ActiveRequest? active;

    public HostServiceSettingsServer(Stream input, Stream output, Func<string, HostServiceSettingsContext, Task<string>> perform) {
        // When the frame channel closes, the active request is marked retired so it reports
        // "unavailable", and any owner call still waiting is failed.
        frames = new HostServiceSettingsChannel.Frames(input, output, raw => Accept(raw, perform), () => { if (active is not null) active.Retired = true; RejectCallback(); });
    }

    private void Accept(JsonNode raw, Func<string, HostServiceSettingsContext, Task<string>> perform) {
        JsonNode? type = (raw as JsonObject)?["type"];
        // An owner-result is only valid while a callback is outstanding on a request that has not
        // been retired.
        if (HostJs.Is(type, "owner-result")) {
            JsonObject value = HostServiceSettingsChannel.Exact(raw, ["version", "type", "sequence", "id", "callSequence", "ok", "certificate"]);
            ActiveRequest? current = active;
            (JsonObject Operation, Action<JsonObject> Resolve, Action Reject)? callback = current?.Callback;
            if (current is null || callback is null || current.Retired) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            HostServiceSettingsChannel.Correlated(value, current.Request);
            JsonObject call = callback.Value.Operation;
            // The reply must echo the callSequence of the call it answers, ok must be a boolean,
            // and a failed reply may not carry a certificate.
            if (Prirovia.Desktop.Protocol.JsJson.Num(value["callSequence"]) != Prirovia.Desktop.Protocol.JsJson.Num(call["callSequence"]) ||
                Prirovia.Desktop.Protocol.JsJson.Bool(value["ok"]) is not { } ok || (!ok && value["certificate"] is not null)) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            JsonObject? certificate = null;
            // Only a successful register reply may carry a certificate, and after validation
            // against the call's identity and the request's account it must serialize identically
            // to the certificate that was sent; any other reply must omit it.
            if (ok && HostJs.Is(call["operation"], "register")) {
                certificate = HostServiceSettingsChannel.Certificate(value["certificate"], (JsonObject)call["identity"]!, Prirovia.Desktop.Protocol.JsJson.Str(current.Request["accountId"])!);
                if (Prirovia.Desktop.Protocol.JsJson.Stringify(certificate) != Prirovia.Desktop.Protocol.JsJson.Stringify(call["certificate"])) throw HostServiceSettingsChannel.FrameError("host-service-settings-receipt");
            } else if (value["certificate"] is not null) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            // The callback is cleared before it is resolved so that CallOwner can issue its next
            // call when its continuation runs.
            current.Callback = null;
            if (ok) callback.Value.Resolve(certificate!); else callback.Value.Reject();
            return;
        }
        // A retire from the client withdraws the active request; the request stays in `active`
        // until ExecuteRequest sends its result.
        if (HostJs.Is(type, "retire")) {
            JsonObject value = HostServiceSettingsChannel.Exact(raw, ["version", "type", "sequence", "id"]);
            ActiveRequest? current = active;
            if (current is null || current.Retired) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            HostServiceSettingsChannel.Correlated(value, current.Request);
            current.Retired = true; RejectCallback(); return;
        }

        JsonObject request = HostServiceSettingsChannel.Exact(raw, ["version", "type", "sequence", "id", "operation", "accountId"]);
        // A new request is refused while another is active and must be version 2, carry exactly
        // the next sequence as a safe integer, a well-formed id, a known operation and a
        // well-formed account id.
        if (active is not null || !HostJs.Is(request["version"], 2d) || !HostJs.Is(request["type"], "request") || Prirovia.Desktop.Protocol.JsJson.Num(request["sequence"]) != sequence + 1d || !Prirovia.Desktop.Protocol.JsJson.IsSafeInteger(Prirovia.Desktop.Protocol.JsJson.Num(request["sequence"])) || Prirovia.Desktop.Protocol.JsJson.Str(request["id"]) is not { } id || !HostServiceSettingsChannel.RequestId().IsMatch(id) || !HostServiceSettingsChannel.Operations.Contains(Prirovia.Desktop.Protocol.JsJson.JsString(request["operation"])) || Prirovia.Desktop.Protocol.JsJson.Str(request["accountId"]) is not { } accountId || !HostServiceSettingsChannel.AccountId().IsMatch(accountId)) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
        sequence += 1;
        string operation = Prirovia.Desktop.Protocol.JsJson.Str(request["operation"])!;
        ActiveRequest state = new() { Request = request };
        active = state;
        HostServiceSettingsContext context = new(accountId, IsActive, CallOwner);
        // ExecuteRequest is started without awaiting it, so Accept returns at once and later
        // frames for this request can still be read.
        KernelLoop.Forget(ExecuteRequest());

        // Stays true only while this request is still the one in `active`, has not been retired
        // and the channel is open.
        bool IsActive() => ReferenceEquals(active, state) && !state.Retired && !frames.Closed;

        // Sends one owner call to the client and waits for its owner-result. Calls are refused for
        // read requests, while another call is outstanding, or after 12 calls. The first call must
        // be "authorize"; every later call must name the same host as that authorization.
        async Task<JsonObject> CallOwner(string ownerOperation, JsonNode identity, JsonNode certificate) {
            JsonObject validated = HostServiceSettingsChannel.Host(identity);
            if (!IsActive() || operation == "read" || state.Callback is not null || state.CallSequence >= 12 || (ownerOperation != "authorize" && (state.Host is null || !HostServiceSettingsChannel.SameHost(state.Host, validated))) || (ownerOperation == "authorize" && state.Host is not null)) throw new InvalidOperationException("host-service-settings-owner-unavailable");
            // Authorize forwards no certificate; other operations validate it against the host
            // identity and this request's account before sending.
            JsonObject? forwarded = ownerOperation == "authorize" ? null : HostServiceSettingsChannel.Certificate(certificate, validated, accountId);
            TaskCompletionSource<JsonObject> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
            JsonObject call = new() {
                ["version"] = 2,
                ["type"] = "owner-call",
                ["sequence"] = request["sequence"]!.DeepClone(),
                ["id"] = id,
                ["callSequence"] = ++state.CallSequence,
                ["operation"] = ownerOperation,
                ["identity"] = validated.DeepClone(),
                ["certificate"] = forwarded?.DeepClone()
            };
            // Resolve is reached from an owner-result frame, Reject from a retire, a channel close
            // or a failed reply.
            state.Callback = (call, value => reply.TrySetResult(value), () => reply.TrySetException(new InvalidOperationException("host-service-settings-owner-unavailable")));
            frames.Send(call);
            JsonObject result = await reply.Task;
            // The reply may arrive after the request was retired or the channel closed, so
            // activity is checked again before using it.
            if (!IsActive()) throw new InvalidOperationException("host-service-settings-owner-unavailable");
            // The host is recorded only after authorize succeeds, which is what lets later
            // register and cancel calls through.
            if (ownerOperation == "authorize") {
                state.Host = validated;
            }
            return result;
        }

        async Task ExecuteRequest() {
            // Yields so that perform does not start inside the Accept call that created the
            // request.
            await Task.Yield();
            string result;
            // Any exception from perform is reported as "unavailable" rather than escaping.
            try { result = await perform(operation, context); } catch { result = "unavailable"; }
            // A state outside the known set, or perform finishing while an owner call is still
            // awaiting its reply, closes the channel instead of answering.
            if (!HostServiceSettingsChannel.States.Contains(result) || state.Callback is not null) { frames.Close(); return; }
            // A request retired or displaced while perform ran is reported as "unavailable", not
            // with the state perform returned.
            string output = IsActive() ? result : "unavailable";
            if (ReferenceEquals(active, state)) active = null;
            frames.Send(new JsonObject { ["version"] = 2, ["type"] = "result", ["sequence"] = request["sequence"]!.DeepClone(), ["id"] = id, ["state"] = output });
        }
    }

    public void Close() {
        frames.Close();
    }

    /// <summary>
    /// Takes the pending callback and clears it before rejecting it, so it can be rejected once at
    /// most.
    /// </summary>
    private void RejectCallback() {
        (JsonObject Operation, Action<JsonObject> Resolve, Action Reject)? callback = active?.Callback;
        if (active is not null) active.Callback = null;
        callback?.Reject();
    }

    /// <summary>
    /// Per-request server state: retirement, number of owner calls made, the host fixed by
    /// authorize, and the one outstanding call.
    /// </summary>
    private sealed class ActiveRequest {
        public required JsonObject Request;
        public bool Retired;
        public int CallSequence;
        public JsonObject? Host;
        public (JsonObject Operation, Action<JsonObject> Resolve, Action Reject)? Callback;
    }
}

/// <summary>
/// Client side: it sends one request at a time and serves the owner calls the server makes while it
/// runs.
/// </summary>
public sealed class HostServiceSettingsClient {
    private readonly HostServiceSettingsChannel.Frames frames;
    private double sequence;
    private Pending? pending;

    public HostServiceSettingsClient(Stream input, Stream output) {
        // A channel close resolves the pending request as "unavailable".
        frames = new HostServiceSettingsChannel.Frames(input, output, Accept, () => Finish("unavailable"));
    }

    private void Accept(JsonNode raw) {
        if (HostJs.Is((raw as JsonObject)?["type"], "owner-call")) {
            JsonObject value = HostServiceSettingsChannel.Exact(raw, ["version", "type", "sequence", "id", "callSequence", "operation", "identity", "certificate"]);
            Pending? current = pending;
            // Owner calls are refused with no pending request, after retirement, while a previous
            // call is still running, or for a read request.
            if (current is null || current.Retired || current.BusyCall || HostJs.Is(current.Request["operation"], "read")) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            HostServiceSettingsChannel.Correlated(value, current.Request);
            // The callSequence must be exactly one more than the last; for example, after three
            // calls only 4 is accepted, and nothing is accepted after 12.
            if (Prirovia.Desktop.Protocol.JsJson.Num(value["callSequence"]) != current.CallSequence + 1 ||
                current.CallSequence >= 12 ||
                Prirovia.Desktop.Protocol.JsJson.JsString(value["operation"]) is not ("authorize" or "register" or "cancel")) {
                throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            }
            JsonObject identity = HostServiceSettingsChannel.Host(value["identity"]);
            string op = Prirovia.Desktop.Protocol.JsJson.Str(value["operation"])!;
            // Authorize must come first and without a certificate; register and cancel must name
            // the same host that was authorized.
            if ((op == "authorize" && (current.Host is not null || value["certificate"] is not null)) || (op != "authorize" && (current.Host is null || !HostServiceSettingsChannel.SameHost(current.Host, identity)))) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
            JsonObject? certificate = op == "authorize" ? null : HostServiceSettingsChannel.Certificate(value["certificate"], identity, current.Owner.AccountId);
            current.CallSequence += 1;
            // BusyCall blocks both a second owner call and an early result frame until this call
            // has answered.
            current.BusyCall = true;
            KernelLoop.Forget(RunOwnerOperation());

            async Task RunOwnerOperation() {
                bool ok;
                JsonObject? forwarded = null;
                try {
                    // The owner is checked before acting; an owner that is no longer current makes
                    // the call fail.
                    if (!current.Owner.IsCurrent()) throw new InvalidOperationException();
                    if (op == "authorize") {
                        await current.Owner.Authorize(identity);
                        current.Host = identity;
                    } else if (op == "register") {
                        JsonObject returned = await current.Owner.Register(identity, certificate!, current.Abort.Token);
                        forwarded = HostServiceSettingsChannel.Certificate(returned, identity, current.Owner.AccountId);
                        // The certificate returned by the owner is validated and must serialize
                        // identically to the one the server sent, otherwise the call fails.
                        if (Prirovia.Desktop.Protocol.JsJson.Stringify(forwarded) != Prirovia.Desktop.Protocol.JsJson.Stringify(certificate)) throw new InvalidOperationException();
                    } else {
                        await current.Owner.Cancel(identity, certificate!, current.Abort.Token);
                    }
                    // Success also requires the owner to still be current after the await.
                    ok = current.Owner.IsCurrent();
                } catch {
                    forwarded = null;
                    ok = false;
                }
                // Once the request has finished, been retired or the channel has closed, the
                // outcome is dropped without a reply.
                if (!ReferenceEquals(pending, current) || current.Retired || frames.Closed) return;
                current.BusyCall = false;
                // An owner that stopped being current retires the request instead of answering the
                // call.
                if (!current.Owner.IsCurrent()) { Retire(current); return; }
                frames.Send(new JsonObject { ["version"] = 2, ["type"] = "owner-result", ["sequence"] = current.Request["sequence"]!.DeepClone(), ["id"] = current.Request["id"]!.DeepClone(), ["callSequence"] = current.CallSequence, ["ok"] = ok, ["certificate"] = ok ? forwarded?.DeepClone() : null });
            }
            return;
        }

        JsonObject result = HostServiceSettingsChannel.Exact(raw, ["version", "type", "sequence", "id", "state"]);
        Pending? item = pending;
        if (item is null || !HostJs.Is(result["type"], "result") || !HostServiceSettingsChannel.States.Contains(Prirovia.Desktop.Protocol.JsJson.JsString(result["state"]))) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
        HostServiceSettingsChannel.Correlated(result, item.Request);
        // The server may not finish while an owner call is running, unless the request was already
        // retired.
        if (item.BusyCall && !item.Retired) throw HostServiceSettingsChannel.FrameError("host-service-settings-frame");
        // A retired request, or one whose owner is no longer current, resolves as "unavailable"
        // whatever state the server reported.
        Finish(item.Retired || !item.Owner.IsCurrent() ? "unavailable" : Prirovia.Desktop.Protocol.JsJson.Str(result["state"])!);
    }

    /// <summary>
    /// Returns immediately with "signed-out" for no owner, or "unavailable" when the channel is
    /// closed, a request is pending, or the operation or account is invalid; otherwise it resolves
    /// when the result arrives or the channel closes.
    /// </summary>
    public Task<string> Perform(string operation, IHostServiceSettingsOwner? owner) {
        if (owner is null) return Task.FromResult("signed-out");
        if (frames.Closed || pending is not null || !HostServiceSettingsChannel.Operations.Contains(operation) || !owner.IsCurrent() || !HostServiceSettingsChannel.AccountId().IsMatch(owner.AccountId)) return Task.FromResult("unavailable");
        TaskCompletionSource<string> resolve = new(TaskCreationOptions.RunContinuationsAsynchronously);
        JsonObject request = new() { ["version"] = 2, ["type"] = "request", ["sequence"] = ++sequence, ["id"] = Guid.NewGuid().ToString("D"), ["operation"] = operation, ["accountId"] = owner.AccountId };
        Pending created = new() { Request = request, Owner = owner, Resolve = resolve };
        // A request that runs too long closes the whole channel after 5 s for read and 180 s for
        // other operations, which resolves it as "unavailable".
        created.Timer = KernelLoop.Timeout(frames.Close, operation == "read" ? 5000 : 180000);
        // Every 100 ms, retires the pending request once its owner stops being current.
        created.Watch = KernelLoop.Interval(() => { if (pending is not null && !pending.Owner.IsCurrent()) Retire(pending); }, 100);
        pending = created;
        frames.Send(request);
        return resolve.Task;
    }

    public void Close() {
        frames.Close();
    }

    /// <summary>
    /// Retirement happens once at most per request; it cancels the owner's running register or
    /// cancel and tells the server, but the request stays pending until a result arrives or the
    /// channel closes.
    /// </summary>
    private void Retire(Pending p) {
        if (p.Retired) return;
        p.Retired = true;
        p.Abort.Cancel();
        frames.Send(new JsonObject { ["version"] = 2, ["type"] = "retire", ["sequence"] = p.Request["sequence"]!.DeepClone(), ["id"] = p.Request["id"]!.DeepClone() });
    }

    /// <summary>
    /// Clears `pending` first and then invokes the Timer and Watch actions captured in Perform, so
    /// the request settles once at most.
    /// </summary>
    private void Finish(string state) {
        Pending? item = pending;
        if (item is null) return;
        pending = null;
        item.Timer?.Invoke();
        item.Watch?.Invoke();
        item.Abort.Cancel();
        item.Resolve.TrySetResult(state);
    }

    /// <summary>
    /// Per-request client state, mirroring the server's ActiveRequest plus the owner, its abort
    /// token and the caller's completion source.
    /// </summary>
    private sealed class Pending {
        public required JsonObject Request;
        public required IHostServiceSettingsOwner Owner;
        public JsonObject? Host;
        public int CallSequence;
        public bool BusyCall;
        public bool Retired;
        public readonly CancellationTokenSource Abort = new();
        public required TaskCompletionSource<string> Resolve;
        public Action? Timer;
        public Action? Watch;
    }
}
