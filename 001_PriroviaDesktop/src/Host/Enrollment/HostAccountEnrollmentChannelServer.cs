/*
 * Runs one side of a JSON line channel over a pair of streams. The frames object calls Request for
 * each incoming message and CloseFrames when the channel shuts. Each accepted request runs its
 * handler call in the background and tracks a cancellation source under its request id. Only the
 * tracked entry may send a response, so closing cancels the work and suppresses any late replies.
 * Publish sends numbered state events on the same output, between and alongside responses.
 */
namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>The executable's one-use, embedded native-only ingress role.</summary>
public sealed class HostAccountEnrollmentChannelServer
{
    private readonly HostAccountEnrollmentLineFrames frames;
    private readonly HostAccountEnrollmentChannelHandler handler;
    private readonly Func<double> now;
    private readonly Action? onClosed;
    /// <summary>
    /// Holds pending requests by exact request id. Each entry leaves the map when its operation
    /// finishes or when the channel closes.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds times of admitted sign-proof requests, oldest first, in the clock's units, forming a
    /// sliding window.
    /// </summary>
    private readonly List<double> proofTimes = new();
    /// <summary>
    /// Incremented before each send, so the first event carries sequence 1.
    /// </summary>
    private double eventSequence;

    public HostAccountEnrollmentChannelServer(Stream input, Stream output, HostAccountEnrollmentChannelHandler handler,
        Func<double>? now = null, Action? onClosed = null, SynchronizationContext? owner = null)
    {
        this.handler = handler;
        // The default clock gives Unix milliseconds, which matches the 60000 window in AdmitProof.
        // A custom clock must use the same unit.
        this.now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this.onClosed = onClosed;
        frames = new HostAccountEnrollmentLineFrames(input, output, Request, CloseFrames, HostAccountEnrollmentChannel.Owner(owner));
        frames.Start();
    }

    public bool Closed => frames.Closed;

    public void Publish(Authorization.HostAccountEnrollmentLocalState stateValue)
    {
        // Publishing after close is silently ignored rather than failing.
        if (frames.Closed) return;
        var validated = HostAccountEnrollmentChannel.ValidateLocalState(stateValue);
        frames.Send(new System.Text.Json.Nodes.JsonObject {
            ["schemaVersion"] = 1,
            ["service"] = "prirovia-embedded-host-account-event",
            ["sequence"] = ++eventSequence,
            ["state"] = HostAccountEnrollmentChannel.StateJson(validated),
        });
    }

    public void Close() => frames.Close();

    private void Request(System.Text.Json.Nodes.JsonNode value)
    {
        var request = HostAccountEnrollmentChannel.ParseRequest(value);
        var id = Protocol.JsJson.Str(request["requestId"]);
        // A reused id of a pending request throws instead of sending an error, so the original
        // request keeps its entry.
        if (inFlight.ContainsKey(id)) throw HostAccountEnrollmentChannel.Fail();
        // At most four requests run at once; a fifth gets a busy error and is not tracked. This
        // check comes before the rate limit, so a rejected proof uses no window slot.
        if (inFlight.Count >= 4)
        {
            Error(id, "host-account-channel-busy");
            return;
        }
        if (Protocol.JsJson.Str(request["operation"]) == "sign-proof" && !AdmitProof())
        {
            Error(id, "host-account-proof-rate-limited");
            return;
        }
        var controller = new CancellationTokenSource();
        inFlight[id] = controller;
        // Not awaited, so Request returns at once and further frames can arrive while this
        // operation runs.
        Prirovia.Desktop.Kernel.KernelLoop.Forget(RunPerform());

        async Task RunPerform()
        {
            try
            {
                var result = await Perform(request, controller.Token);
                // If CloseFrames cleared the map or the entry is no longer this controller, the
                // result is dropped and no response is sent.
                if (!inFlight.TryGetValue(id, out var current) || !ReferenceEquals(current, controller)) return;
                inFlight.Remove(id);
                frames.Send(new System.Text.Json.Nodes.JsonObject {
                    ["schemaVersion"] = 1,
                    ["service"] = "prirovia-embedded-host-account-response",
                    ["requestId"] = id,
                    ["status"] = "ok",
                    ["result"] = result
                });
            }
            catch (Exception exception)
            {
                if (!inFlight.TryGetValue(id, out var current) || !ReferenceEquals(current, controller)) return;
                inFlight.Remove(id);
                // Only recognised channel error codes pass through; any other failure is reported
                // with the generic code.
                Error(id, exception is HostAccountEnrollmentChannelException channelException
                    && HostAccountEnrollmentChannel.IsErrorCode(channelException.Code) ? channelException.Code : "host-account-operation-failed");
            }
        }
    }

    private bool AdmitProof()
    {
        var current = now();
        while (proofTimes.Count > 0 && (current - proofTimes[0]) >= 60000d) proofTimes.RemoveAt(0);
        // Allows twelve proofs per window; rejected attempts are not recorded, so they do not
        // extend the limit.
        if (proofTimes.Count >= 12) return false;
        proofTimes.Add(current);
        return true;
    }

    private async Task<System.Text.Json.Nodes.JsonObject> Perform(
        System.Text.Json.Nodes.JsonObject request, CancellationToken signal)
    {
        var operation = Protocol.JsJson.Str(request["operation"]);
        switch (operation)
        {
            case "read":
                var read = await handler.Read(signal);
                return Return(new() {
                    ["kind"] = "identity",
                    ["identity"] = read.Identity.DeepClone(),
                    ["state"] = HostAccountEnrollmentChannel.StateJson(read.State)
                }, operation);
            case "sign-proof":
                var challenge = (System.Text.Json.Nodes.JsonObject)request["challenge"]!;
                var signature = await handler.SignProof(Protocol.JsJson.Str(request["accountId"]),
                    (System.Text.Json.Nodes.JsonObject)challenge.DeepClone(), signal);
                return Return(new() {
                    ["kind"] = "proof",
                    ["challengeId"] = Protocol.JsJson.Str(challenge["challengeId"]),
                    ["signatureBase64"] = signature
                }, operation);
            case "activate":
                return Return(new() {
                    ["kind"] = "state",
                    ["state"] = HostAccountEnrollmentChannel.StateJson(await handler.Activate(
                    Protocol.JsJson.Str(request["accountId"]), (System.Text.Json.Nodes.JsonObject)request["receipt"]!.DeepClone(), signal))
                }, operation);
            case "suspend":
                return Return(new() {
                    ["kind"] = "state",
                    ["state"] = HostAccountEnrollmentChannel.StateJson(await handler.Suspend(
                    Protocol.JsJson.Str(request["reason"]), signal))
                }, operation);
            // Every operation other than the four named above is routed to RetireAccount.
            default:
                var retirement = await handler.RetireAccount(Protocol.JsJson.Str(request["accountId"]), signal);
                return Return(new() {
                    ["kind"] = "retirement",
                    ["outcome"] = retirement.Outcome,
                    ["state"] = HostAccountEnrollmentChannel.StateJson(retirement.State)
                }, operation);
        }
    }

    private void Error(string id, string errorCode) => frames.Send(new System.Text.Json.Nodes.JsonObject {
        ["schemaVersion"] = 1,
        ["service"] = "prirovia-embedded-host-account-response",
        ["requestId"] = id,
        ["status"] = "error",
        ["errorCode"] = errorCode
    });

    private void CloseFrames()
    {
        // Cancels each pending operation and empties the map, so their later completions fail the
        // check in RunPerform and send nothing.
        foreach (var controller in inFlight.Values) controller.Cancel();
        inFlight.Clear();
        try { onClosed?.Invoke(); } catch (Exception) { /* Cleanup must not hide stream closure. */ }
    }

    private static System.Text.Json.Nodes.JsonObject Return(System.Text.Json.Nodes.JsonObject result, string operation)
    {
        // The result is stringified, reparsed and validated, so the caller gets a fresh checked
        // copy. Its kind must equal the one mapped for the operation, or the channel failure is
        // thrown.
        var node = HostAccountEnrollmentChannel.ParseResult(Protocol.JsJson.Parse(Protocol.JsJson.Stringify(result)));
        if (Protocol.JsJson.Str(node["kind"]) != HostAccountEnrollmentChannel.ResultKind[operation])
            throw HostAccountEnrollmentChannel.Fail();
        return node;
    }
}
