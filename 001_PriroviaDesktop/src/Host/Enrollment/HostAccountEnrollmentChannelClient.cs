/*
 * Runs the client side of a line-framed request and response channel to a bundled host process for
 * account enrollment. Each public operation checks its inputs and passes a body to Call. Call
 * wraps the body in a versioned envelope with a random request id, records a pending entry with a
 * timeout timer, and sends it. Incoming frames reach Accept. Accept either applies a host state
 * event or settles the pending entry whose id matches. The pending map and the expired-id list are
 * shared by Call, the timer callbacks, Accept and the close handler, which fails every outstanding
 * call.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Host.Embedded;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Enrollment;

public sealed class HostAccountEnrollmentChannelClient : IBundledHostAccountChannel
{
    private readonly HostAccountEnrollmentLineFrames frames;
    private readonly IReadOnlyDictionary<string, double> timeouts;
    private readonly Action<HostAccountEnrollmentLocalState>? onState;
    private readonly Action? onClosed;
    /// <summary>
    /// Outstanding requests keyed by request id, compared ordinally; an entry leaves the map on a
    /// response, a timeout or a close.
    /// </summary>
    private readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of requests whose timers fired, so a late response for one of them is dropped instead of
    /// failing the channel. It holds at most the eight most recent ids.
    /// </summary>
    private readonly List<string> expired = new();
    /// <summary>
    /// Starts at zero, so the first event must carry a sequence above zero.
    /// </summary>
    private double lastEventSequence;

    public HostAccountEnrollmentChannelClient(Stream input, Stream output,
        Action<HostAccountEnrollmentLocalState>? onState = null, Action? onClosed = null,
        IReadOnlyDictionary<string, double>? timeouts = null, SynchronizationContext? owner = null)
    {
        // Caller overrides replace the defaults one operation at a time. Every resulting value is
        // then checked, defaults included, and must be a safe integer from 50 to 180000; 49 or
        // 180001 makes the constructor throw.
        Dictionary<string, double> merged = new(HostAccountEnrollmentChannel.DefaultTimeouts);
        foreach ((string operation, double timeout) in timeouts ?? new Dictionary<string, double>())
                merged[operation] = timeout;
        foreach (double timeout in merged.Values)
            if (!JsJson.IsSafeInteger(timeout) || timeout < 50 || timeout > 180_000)
                throw new InvalidOperationException("invalid-host-account-enrollment-channel-timeout");
        this.timeouts = merged;
        this.onState = onState;
        this.onClosed = onClosed;
        frames = new HostAccountEnrollmentLineFrames(
            input,
            output,
            Accept,
            () =>
            {
                // Snapshots and empties the map first, so timers or responses that arrive later
                // find no entry. Each timer is then cancelled and each waiting task fails with the
                // closed code.
                List<Pending> items = pending.Values.ToList();
                pending.Clear();
                foreach ((_, _, TaskCompletionSource<JsonObject> completion, Action cancel) in items)
                {
                    cancel();
                    completion.TrySetException(new HostAccountEnrollmentChannelException("host-account-channel-closed"));
                }
                // Exceptions from the close callback are swallowed so they cannot escape the close
                // path.
                try { this.onClosed?.Invoke(); } catch (Exception) { }
            },
            HostAccountEnrollmentChannel.Owner(owner));
        // Started only after every field is assigned, because Accept and the close handler read
        // them.
        frames.Start();
    }

    public bool Closed => frames.Closed;

    public async Task<HostAccountEnrollmentRead> Read()
    {
        JsonObject result = await Call(new JsonObject { ["operation"] = "read" });
        if (JsJson.Str(result["kind"]) != "identity") throw HostAccountEnrollmentChannel.Fail();
        return new HostAccountEnrollmentRead((JsonObject)result["identity"]!,
            HostAccountEnrollmentChannel.ValidateLocalState(result["state"]));
    }

    public async Task<string> SignProof(string accountId, JsonObject challengeValue)
    {
        // Both a bad account id and a challenge that fails contract validation surface as the same
        // proof-rejected code.
        if (!HostAccountEnrollmentChannel.IsAccountId(accountId))
            throw new HostAccountEnrollmentChannelException("host-account-proof-rejected");
        JsonObject challenge;
        try { challenge = HostAccountEnrollmentContract.ValidateChallenge(challengeValue, new HostAccountEnrollmentChallengeExpectation(accountId)); }
        catch (Exception) { throw new HostAccountEnrollmentChannelException("host-account-proof-rejected"); }
        // Kept so that Accept, and again this method, can confirm the proof answers this exact
        // challenge.
        string challengeId = JsJson.Str(challenge["challengeId"]);
        JsonObject result = await Call(new JsonObject
        {
            ["operation"] = "sign-proof",
            ["accountId"] = accountId,
            ["challenge"] = challenge
        }, challengeId);
        if (JsJson.Str(result["kind"]) != "proof" ||
            JsJson.Str(result["challengeId"]) != challengeId) throw HostAccountEnrollmentChannel.Fail();
        return JsJson.Str(result["signatureBase64"]);
    }

    public async Task<HostAccountEnrollmentLocalState> Activate(string accountId, JsonObject receiptValue)
    {
        JsonObject receipt;
        try { receipt = HostAccountEnrollmentContract.ValidateReceipt(receiptValue, new HostAccountEnrollmentReceiptExpectation(accountId, State: "active")); }
        catch (Exception) { throw new HostAccountEnrollmentChannelException("host-account-receipt-invalid"); }
        JsonObject result = await Call(new JsonObject
        {
            ["operation"] = "activate",
            ["accountId"] = accountId,
            ["receipt"] = receipt
        });
        if (JsJson.Str(result["kind"]) != "state") throw HostAccountEnrollmentChannel.Fail();
        return HostAccountEnrollmentChannel.ValidateLocalState(result["state"]);
    }

    public async Task<HostAccountEnrollmentLocalState> Suspend(string reason)
    {
        // Only reasons listed in SuspendReasons are sent; anything else fails before any frame is
        // written.
        if (!HostAccountEnrollmentChannel.SuspendReasons.Contains(reason)) throw HostAccountEnrollmentChannel.Fail();
        JsonObject result = await Call(new JsonObject
        {
            ["operation"] = "suspend",
            ["reason"] = reason
        });
        if (JsJson.Str(result["kind"]) != "state") throw HostAccountEnrollmentChannel.Fail();
        return HostAccountEnrollmentChannel.ValidateLocalState(result["state"]);
    }

    public async Task<HostAccountEnrollmentRetirement> RetireAccount(string accountId)
    {
        if (!HostAccountEnrollmentChannel.IsAccountId(accountId)) throw HostAccountEnrollmentChannel.Fail();
        JsonObject result = await Call(new JsonObject
        {
            ["operation"] = "retire-account",
            ["accountId"] = accountId
        });
        if (JsJson.Str(result["kind"]) != "retirement") throw HostAccountEnrollmentChannel.Fail();
        return new HostAccountEnrollmentRetirement(JsJson.Str(result["outcome"]),
            HostAccountEnrollmentChannel.ValidateLocalState(result["state"]));
    }

    public void Close() => frames.Close();

    private Task<JsonObject> Call(JsonObject body, string? challengeId = null)
    {
        if (frames.Closed) return Task.FromException<JsonObject>(new HostAccountEnrollmentChannelException("host-account-channel-closed"));
        // At most four requests may be outstanding; a fifth concurrent call fails immediately with
        // the busy code.
        if (pending.Count >= 4)
            return Task.FromException<JsonObject>(new HostAccountEnrollmentChannelException("host-account-channel-busy"));
        string operation = JsJson.Str(body["operation"]);
        string id = NodeBase64.RandomUrl(24);
        JsonObject envelope = new()
        {
            ["schemaVersion"] = 1,
            ["service"] = "prirovia-embedded-host-account-request",
            ["requestId"] = id
        };
        // Body fields are cloned onto the envelope because a JsonNode can have only one parent.
        foreach ((string key, JsonNode? value) in body) envelope[key] = value?.DeepClone();
        // Serialises and reparses the envelope only to run the request parser over it; the parsed
        // value is discarded.
        _ = HostAccountEnrollmentChannel.ParseRequest(JsJson.Parse(JsJson.Stringify(envelope)));
        TaskCompletionSource<JsonObject> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The timer acts only if the entry is still pending. It moves the id into the expired
        // list, dropping the oldest id once there are more than eight, and fails the task with the
        // timeout code.
        Action cancelTimer = KernelLoop.Timeout(() =>
        {
            if (!pending.Remove(id, out _)) return;
            expired.Add(id);
            if (expired.Count > 8) expired.RemoveAt(0);
            completion.TrySetException(new HostAccountEnrollmentChannelException("host-account-channel-timeout"));
        }, timeouts[operation]);
        pending[id] = new Pending(operation, challengeId, completion, cancelTimer);
        frames.Send(envelope);
        // If the channel is closed once Send returns, the entry is undone here. TrySetException
        // makes this harmless when the close handler already failed the task.
        if (frames.Closed)
        {
            cancelTimer();
            pending.Remove(id, out _);
            completion.TrySetException(new HostAccountEnrollmentChannelException("host-account-channel-closed"));
        }
        return completion.Task;
    }

    private void Accept(JsonNode value)
    {
        // Frames whose service marks them as events carry state pushes, not replies, and have no
        // request id.
        if (value is JsonObject obj && JsJson.Str(obj["service"]) == "prirovia-embedded-host-account-event")
        {
            (double sequence, HostAccountEnrollmentLocalState state) = HostAccountEnrollmentChannel.ParseEvent(value);
            // Event sequences must strictly increase. A repeated or older sequence throws out of
            // Accept instead of updating state.
            if (sequence <= lastEventSequence) throw HostAccountEnrollmentChannel.Fail();
            lastEventSequence = sequence;
            try { onState?.Invoke(state); } catch (Exception) { }
            return;
        }
        JsonObject envelope = HostAccountEnrollmentChannel.ParseResponse(value);
        string id = JsJson.Str(envelope["requestId"]);
        // An unknown id is accepted once if it timed out earlier; removing it from the expired
        // list makes a second reply with that id fail.
        if (!pending.Remove(id, out Pending? item))
        {
            int index = expired.IndexOf(id);
            if (index < 0) throw HostAccountEnrollmentChannel.Fail();
            expired.RemoveAt(index);
            return;
        }
        item.CancelTimer();
        if (JsJson.Str(envelope["status"]) == "error")
        {
            item.Completion.TrySetException(new HostAccountEnrollmentChannelException(
                JsJson.Str(envelope["errorCode"])));
            return;
        }
        JsonObject result = (JsonObject)envelope["result"]!;
        string kind = JsJson.Str(result["kind"]);
        // The result kind must match the kind expected for the operation, and sign-proof calls
        // also need a matching challengeId. A sign-proof call for challenge c1 answered with kind
        // proof and challengeId c2 fails the task with protocol-error and then throws.
        if (kind != HostAccountEnrollmentChannel.ResultKind[item.Operation] ||
            (item.ChallengeId is not null && (kind != "proof" ||
                JsJson.Str(result["challengeId"]) != item.ChallengeId)))
        {
            item.Completion.TrySetException(new HostAccountEnrollmentChannelException("host-account-channel-protocol-error"));
            throw HostAccountEnrollmentChannel.Fail();
        }
        item.Completion.TrySetResult(result);
    }

    /// <summary>
    /// Holds what Accept needs to check and settle a reply: the operation, the optional challenge
    /// id, the completion and the timer cancel action.
    /// </summary>
    private sealed record Pending(
        string Operation,
        string? ChallengeId,
        TaskCompletionSource<JsonObject> Completion,
        Action CancelTimer);
}
