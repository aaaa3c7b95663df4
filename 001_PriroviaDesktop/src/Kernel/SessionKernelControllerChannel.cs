/*
 * Keeps one authenticated WebSocket channel open as the "controller" role to the session kernel,
 * using injected clocks, grant source and transport. Start creates a Run that holds all
 * per-connection state and begins polling. Open fetches and checks an access grant, creates the
 * transport and sends Hello once the socket opens. The channel goes online on ChannelReady; after
 * that Poll drives heartbeats and grant refreshes, and Send forwards outbound messages. Every
 * entry point re-checks the Run with Current, and any failure, timeout or owner change goes
 * through Retire, which tears the Run down and rejects its completion task.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Signal;

namespace Prirovia.Desktop.Kernel;

public sealed class SessionKernelControllerChannel
{
    /// <summary>
    /// Callbacks and identity the channel needs; all except SchedulePoll and the test flag are
    /// required.
    /// </summary>
    public sealed class Options
    {
        public required string BaseUrl { get; init; }
        public required string AccountId { get; init; }
        public required string DeviceId { get; init; }
        public required long NetworkGeneration { get; init; }
        /// <summary>
        /// Checked on every Current call; once it returns false, the run retires with
        /// "owner-changed".
        /// </summary>
        public required Func<bool> IsCurrent { get; init; }
        public required Func<double> Now { get; init; }
        /// <summary>
        /// Must never go backwards and must stay a safe integer, or the run retires with
        /// "clock-invalid"; all deadlines in Run are on this clock.
        /// </summary>
        public required Func<double> MonotonicMilliseconds { get; init; }
        /// <summary>
        /// Called with false when the channel opens and with true when Refresh asks for a renewed
        /// grant.
        /// </summary>
        public required Func<bool, CancellationToken, Task<PublicDeviceAccessGrant>> GetGrant { get; init; }
        public required Func<KernelChannelTransportOptions, IKernelChannelTransport> CreateTransport { get; init; }
        public required Func<System.Text.Json.Nodes.JsonObject, string, Task> OnMessage { get; init; }
        public required Action<string> OnRetired { get; init; }
        /// <summary>
        /// Takes the poll callback and returns an action that stops it; when null, Poll runs every
        /// 100 ms through KernelLoop.Interval.
        /// </summary>
        public Func<Action, Action>? SchedulePoll { get; init; }
        public bool AllowInsecureLoopbackForTests { get; init; }
    }

    public const double ReuseFreshnessMs = 25000d;
    private readonly Options options;
    private readonly string url;
    private Run? run;
    public SessionKernelControllerChannel(Options options)
    {
        // The base URL must be a bare origin with no credentials, query, fragment or path other
        // than "/", and networkGeneration must be a safe integer of at least 1.
        var url = JsUrl.Parse(options.BaseUrl);
        if (url == null || url.Username != "" || url.Password != "" || url.Search != "" || url.Hash != "" || url.Pathname != "/" ||
            (url.Protocol != "https:" && !(options.AllowInsecureLoopbackForTests && url.Protocol == "http:" &&
            (url.Hostname == "127.0.0.1" || url.Hostname == "[::1]"))) ||
            !JsJson.IsSafeInteger(options.NetworkGeneration) || options.NetworkGeneration < 1)
            throw Invalid();
        var port = url.Port == "" ? "" : ":" + url.Port;
        this.url = (url.Protocol == "https:" ? "wss://" : "ws://") + url.Hostname + port + "/api/session-kernel/v1/channel";
        this.options = options;
    }

    public string Url => url;
    public Task Start()
    {
        // A second Start while a run is live returns the same completion; after Retire clears run,
        // the next Start builds a new Run.
        if (run != null) return run.Completion.Task;
        var start = options.MonotonicMilliseconds();
        // The 12-second open deadline must also be a safe integer, so clocks near that limit are
        // rejected before any state is created.
        if (!double.IsFinite(start) || start < 0 || !JsJson.IsSafeInteger(Math.Ceiling(start + 12000d)) ||
            !double.IsFinite(options.Now()) || !options.IsCurrent()) return Task.FromException(Invalid());
        var created = new Run { Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), Hello = "hello_" + Guid.NewGuid().ToString("D"), LastMono = start, OpenDeadline = start + 12000d };
        KernelLoop.Forget(created.Completion.Task);
        run = created;
        var schedule = options.SchedulePoll ?? (callback => KernelLoop.Interval(callback, 100d));
        try
        {
            var clear = schedule(() => Poll(created));
            // The scheduler may run Poll before it returns, and that Poll can retire the run; in
            // that case the new poll is cancelled at once instead of being stored on a dead Run.
            if (ReferenceEquals(run, created)) created.CancelPoll = clear; else clear();
            if (Current(created)) _ = Open(created);
        }
        catch { Retire(created, "channel-failed"); }
        return created.Completion.Task;
    }
    /// <summary>
    /// The returned grant carries the channel's ExpiresAt, which ChannelReady or ChannelRefreshed
    /// may have set earlier than the grant's own expiry.
    /// </summary>
    public PublicDeviceAccessGrant CurrentGrant()
    {
        var active = run;
        if (active == null || !Current(active) || active.Phase != "online" || active.Grant == null || active.ExpiresAt == null) throw Invalid();
        return active.Grant with { ExpiresAt = active.ExpiresAt };
    }
    public void Send(JsonObject message)
    {
        var active = run;
        if (active == null || !Current(active) || active.Phase != "online") throw Invalid();
        try
        {
            var type = JsJson.Str(message["type"]);
            // Only these client message types may be sent by callers; any other type, and any
            // validation or write failure, retires the run and then throws.
            if (type != "ConnectIntent" && type != "TakeoverIntent" && type != "Signal" && type != "Cancel" && type != "LeaseConfirm") throw Invalid();
            Write(active, message);
        }
        catch { Retire(active, "channel-failed"); throw Invalid(); }
    }
    public void Stop(string reason = "cancelled")
    {
        var active = run;
        if (active != null) Retire(active, reason);
    }
    public double? SilentMs()
    {
        var active = run;
        // Milliseconds since the last inbound message, measured on the monotonic clock that
        // Current has just advanced; infinity if nothing has arrived yet, null when not online.
        return active == null || !Current(active) || active.Phase != "online" ? null : active.LastInbound is { } inbound ? Math.Max(0, active.LastMono - inbound) : double.PositiveInfinity;
    }
    public Task<bool> ConfirmAlive()
    {
        var active = run;
        if (active == null || !Current(active) || active.Phase != "online") return Task.FromResult(false);
        // All callers share one waiter, so a heartbeat already in flight is reused: they all get
        // true on its ack, or false when the run retires.
        var waiter = active.AckWaiter ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (active.Heartbeat == null)
            try
            {
                var id = "heartbeat_" + Guid.NewGuid().ToString("D");
                // The ack must arrive within 10 s, and the periodic heartbeat in Poll is pushed
                // back 20 s.
                active.Heartbeat = (id, active.LastMono + 10000d);
                active.NextHeartbeat = active.LastMono + 20000d;
                Write(active, new JsonObject { ["version"] = 1, ["type"] = "Heartbeat", ["requestId"] = id, ["generation"] = 0 });
            }
            catch { Retire(active, "channel-failed"); }
        return waiter.Task;
    }
    /// <summary>
    /// Validates the run and also advances LastMono, so every check, and every call that retires,
    /// goes through here. Returns false when this run was replaced or closed; otherwise it retires
    /// with a reason matching the first failed rule.
    /// </summary>
    private bool Current(Run active)
    {
        if (!ReferenceEquals(run, active)) return false;
        bool owner; double mono; double now;
        try { owner = options.IsCurrent(); mono = options.MonotonicMilliseconds(); now = options.Now(); }
        catch { Retire(active, "owner-changed"); return false; }
        if (!ReferenceEquals(run, active) || active.Phase == "closed") return false;
        if (!owner) { Retire(active, "owner-changed"); return false; }
        if (!double.IsFinite(mono) || !JsJson.IsSafeInteger(Math.Ceiling(mono)) || mono < active.LastMono || !double.IsFinite(now)) { Retire(active, "clock-invalid"); return false; }
        active.LastMono = mono;
        // The 12-second open deadline only applies until ChannelReady; after that only the grant
        // deadline and expiry apply.
        if (active.Phase != "online" && mono >= active.OpenDeadline) { Retire(active, "timeout"); return false; }
        if (mono >= active.Deadline || active.ExpiresAt != null && now >= JsDate.Parse(active.ExpiresAt)) { Retire(active, "expired"); return false; }
        return true;
    }
    private PublicDeviceAccessGrant Grant(PublicDeviceAccessGrant raw)
    {
        // Re-validates the grant through the public schema and then requires it to belong to the
        // configured account and device.
        var grant = PublicDeviceAccess.ValidateGrant(new JsonObject { ["schemaVersion"] = 1, ["accountId"] = raw.AccountId, ["deviceId"] = raw.DeviceId, ["accessToken"] = raw.AccessToken, ["expiresAt"] = raw.ExpiresAt }, options.Now());
        if (grant.AccountId != options.AccountId || grant.DeviceId != options.DeviceId) throw Invalid();
        return grant;
    }
    private async Task Open(Run active)
    {
        try
        {
        var grantResult = await options.GetGrant(false, active.Abort.Token);
        if (!Current(active)) return;
        PublicDeviceAccessGrant grant;
        try { grant = Grant(grantResult); }
        catch { Retire(active, "subject-changed"); return; }
        if (!Current(active)) return;
        active.Grant = grant; active.Phase = "opening"; active.ExpiresAt = grant.ExpiresAt;
        // Expiry is converted to the monotonic clock, e.g. LastMono 5000 and expiresAt 300000 ms
        // after Now give Deadline 305000, so wall-clock jumps do not move it.
        active.Deadline = active.LastMono + JsDate.Parse(grant.ExpiresAt) - options.Now();
        if (!JsJson.IsSafeInteger(Math.Ceiling(active.Deadline))) throw Invalid();
        var socket = options.CreateTransport(new KernelChannelTransportOptions
        {
            Url = url,
            AccessToken = grant.AccessToken,
            Signal = active.Abort.Token,
            Features = ["controller-turn-credential-v1", "nat-probe-urls-v1", "session-plan-v2", "session-plan-v3", "session-tunables-v1", "remote-takeover-v1"],
            OnOpen = () => KernelLoop.Defer(() => Opened(active)),
            OnMessage = (text, binary) => Receive(active, text, binary),
            OnError = () => Retire(active, "channel-failed"),
            OnClose = () => Retire(active, "channel-failed")
        });
        // The run may have retired while the transport was being created; the new socket is then
        // closed instead of being attached.
        if (!ReferenceEquals(run, active)) socket.Close();
        else active.Socket = socket;
        }
        catch { Retire(active, "channel-failed"); }
    }
    /// <summary>
    /// Deferred from the transport's open event; Hello is sent at most once and only while the
    /// phase is still "opening".
    /// </summary>
    private void Opened(Run active)
    {
        if (!Current(active)) return;
        try
        {
            if (active.Phase != "opening" || active.HelloSent) throw Invalid();
            active.HelloSent = true;
            Write(active, new JsonObject { ["version"] = 1, ["type"] = "Hello", ["requestId"] = active.Hello, ["generation"] = 0, ["role"] = "controller", ["networkGeneration"] = options.NetworkGeneration, ["renewalVersion"] = 1 });
        }
        catch { Retire(active, "channel-failed"); }
    }
    /// <summary>
    /// Current is checked before and after the send because reading BufferedAmount or sending can
    /// cause the run to retire.
    /// </summary>
    private void Write(Run active, JsonObject raw)
    {
        if (!Current(active) || active.Socket == null) throw Invalid();
        var text = JsJson.Stringify(SessionKernelMessages.ValidateClientMessage(raw, options.Now()));
        var bytes = Encoding.UTF8.GetByteCount(text);
        var buffered = active.Socket.BufferedAmount;
        // Caps are 98304 bytes per message and 196608 bytes including data still buffered in the
        // socket.
        if (bytes > 98304 || !double.IsFinite(buffered) || buffered < 0 ||
            buffered + bytes > 196608d) throw Invalid();
        if (!Current(active)) throw Invalid();
        active.Socket.Send(text);
        if (!Current(active)) throw Invalid();
    }
    private void Receive(Run active, string? text, bool binary)
    {
        if (!Current(active)) return;
        if (binary || text == null || Encoding.UTF8.GetByteCount(text) > 98304) { Retire(active, "invalid-message"); return; }
        // Queued counts messages accepted but not yet finished by Process, so at most 32 can wait;
        // one more retires the run.
        if (active.Queued >= 32) { Retire(active, "queue-full"); return; }
        active.LastInbound = active.LastMono;
        active.Queued++;
        // Each message awaits the previous one in Chain, so handlers run one at a time in arrival
        // order.
        active.Chain = Process(active.Chain, active, text);
    }
    private async Task Process(Task previous, Run active, string text)
    {
        // Yield moves processing off the transport's receive callback; the finally below always
        // releases the queue slot.
        await previous; await Task.Yield();
        try
        {
        try
        {
        if (!Current(active)) return;
        if (!JsJson.TryParse(Encoding.UTF8.GetBytes(text), out var parsed)) throw Invalid();
        var message = SessionKernelMessages.ValidateServerMessage(parsed, options.Now());
        var type = JsJson.Str(message["type"]);
        if (type == "ChannelReady")
        {
            // ChannelReady must answer this run's Hello, and its expiry must be later than Now and
            // no later than the grant expiry.
            if (active.Phase != "opening" || !active.HelloSent || JsJson.Str(message["requestId"]) != active.Hello || active.Grant == null ||
                JsDate.Parse(JsJson.Str(message["expiresAt"])) > JsDate.Parse(active.Grant.ExpiresAt) ||
                JsDate.Parse(JsJson.Str(message["expiresAt"])) <= options.Now()) throw Invalid();
            active.ExpiresAt = JsJson.Str(message["expiresAt"]);
            active.Deadline = Math.Min(active.Deadline, active.LastMono + JsDate.Parse(active.ExpiresAt) - options.Now());
            active.Renewable = JsJson.Num(message["renewalVersion"]) == 1;
            // Refresh is due 120 s before Deadline, or at once if less remains, e.g. a 600000 ms
            // lifetime from LastMono 0 gives NextRefresh 480000.
            active.NextRefresh = active.Renewable ? Math.Max(active.LastMono, active.Deadline - 120000d) : double.PositiveInfinity;
            active.NextHeartbeat = active.LastMono + 20000d;
            active.Phase = "online"; active.Completion.TrySetResult();
            return;
        }
        if (active.Phase != "online") throw Invalid();
        if (type == "ChannelRefreshed")
        {
            // The refresh reply must match the pending Reauthenticate id and the refreshed grant's
            // expiry, and must extend the current expiry.
            if (active.RefreshPhase != "ack" || JsJson.Str(message["requestId"]) != active.RefreshId || JsJson.Str(message["expiresAt"]) != active.RefreshGrant!.ExpiresAt ||
                active.ExpiresAt == null || JsDate.Parse(JsJson.Str(message["expiresAt"])) <= JsDate.Parse(active.ExpiresAt)) throw Invalid();
            active.Grant = active.RefreshGrant; active.ExpiresAt = JsJson.Str(message["expiresAt"]); active.Deadline = active.RefreshDeadline;
            active.RefreshPhase = null; active.RefreshId = null; active.RefreshGrant = null;
            active.NextRefresh = active.Deadline - 120000d;
            // If the new deadline has already passed, Current retires the run here.
            if (!Current(active)) throw Invalid(); return;
        }
        if (type == "HeartbeatAck")
        {
            if (active.Heartbeat == null || JsJson.Str(message["requestId"]) != active.Heartbeat.Value.Id) throw Invalid();
            active.Heartbeat = null; var waiter = active.AckWaiter; active.AckWaiter = null; waiter?.TrySetResult(true); return;
        }
        // A server-sent ConnectIntent, or an Error with generation 0, is treated as invalid on
        // this channel; all other validated messages go to OnMessage with the current expiry.
        if (type == "ConnectIntent" || type == "Error" && JsJson.Num(message["generation"]) == 0) throw Invalid();
        await options.OnMessage(message, active.ExpiresAt!);
        }
        catch { Retire(active, "invalid-message"); }
        }
        finally { active.Queued--; }
    }
    private void Poll(Run active)
    {
        if (!Current(active)) return;
        try
        {
            if (active.Phase != "online") { if (active.LastMono >= active.OpenDeadline) Retire(active, "timeout"); return; }
            if (active.Heartbeat is { } heartbeat && active.LastMono >= heartbeat.Deadline) { Retire(active, "timeout"); return; }
            // While a Reauthenticate awaits ChannelRefreshed, NextRefresh holds its 10-second ack
            // deadline set in Refresh.
            if (active.RefreshPhase == "ack" && active.LastMono >= active.NextRefresh) { Retire(active, "timeout"); return; }
            if (active.Heartbeat == null && active.LastMono >= active.NextHeartbeat)
            {
                var id = "heartbeat_" + Guid.NewGuid().ToString("D");
                active.Heartbeat = (id, active.LastMono + 10000d); active.NextHeartbeat = active.LastMono + 20000d;
                Write(active, new JsonObject { ["version"] = 1, ["type"] = "Heartbeat", ["requestId"] = id, ["generation"] = 0 });
            }
            // Refresh runs unawaited; setting RefreshPhase at once keeps later polls from starting
            // a second refresh.
            if (active.RefreshPhase == null && active.Renewable && active.LastMono >= active.NextRefresh)
                _ = Refresh(active);
        }
        catch { Retire(active, "channel-failed"); }
    }
    private async Task Refresh(Run active)
    {
        if (!Current(active) || active.RefreshPhase != null) return;
        active.RefreshPhase = "fetch";
        PublicDeviceAccessGrant grant;
        try { grant = await options.GetGrant(true, active.Abort.Token); }
        catch { if (Current(active)) { active.RefreshPhase = null; active.NextRefresh = active.LastMono + 5000d; } return; }
        if (!Current(active)) return;
        try
        {
            var refreshed = Grant(grant);
            // A renewed grant must expire later than the current one, or the run retires with
            // "subject-changed".
            if (!Current(active) || active.ExpiresAt == null || JsDate.Parse(refreshed.ExpiresAt) <= JsDate.Parse(active.ExpiresAt)) throw Invalid();
            var id = "refresh_" + Guid.NewGuid().ToString("D");
            active.RefreshPhase = "ack"; active.RefreshId = id; active.RefreshGrant = refreshed; active.RefreshDeadline = active.LastMono + JsDate.Parse(refreshed.ExpiresAt) - options.Now();
            if (!JsJson.IsSafeInteger(Math.Ceiling(active.RefreshDeadline))) throw Invalid();
            active.NextRefresh = active.LastMono + 10000d;
            Write(active, new JsonObject { ["version"] = 1, ["type"] = "Reauthenticate", ["requestId"] = id, ["generation"] = 0, ["accessToken"] = refreshed.AccessToken });
        }
        catch { Retire(active, "subject-changed"); }
    }
    private void Retire(Run active, string reason)
    {
        // Phase is set to closed first so nested Retire calls from the callbacks below return at
        // once; run is cleared so Current rejects this Run from now on.
        if (active.Phase == "closed") return;
        active.Phase = "closed";
        if (ReferenceEquals(run, active)) run = null;
        var socket = active.Socket;
        var cancelPoll = active.CancelPoll;
        active.Socket = null; active.CancelPoll = null; active.Grant = null; active.RefreshPhase = null; active.RefreshGrant = null;
        // Pending Start callers see the reason in the exception, while ConfirmAlive waiters get
        // false rather than an exception.
        active.Completion.TrySetException(new KernelChannelUnavailableException("session-kernel-controller-" + reason));
        var waiter = active.AckWaiter; active.AckWaiter = null; waiter?.TrySetResult(false);
        // Each cleanup step is isolated so one throwing callback cannot skip the cancellation,
        // poll stop or socket close after it.
        try { options.OnRetired(reason); } catch { }
        try { active.Abort.Cancel(); } catch { }
        try { cancelPoll?.Invoke(); } catch { }
        try { socket?.Close(); } catch { }
    }
    private static KernelChannelUnavailableException Invalid() => new("session-kernel-controller-channel-unavailable");
    /// <summary>
    /// Per-attempt state; a Start after Retire gets a fresh Run, and callbacks still holding an old
    /// Run are rejected by Current's reference check.
    /// </summary>
    private sealed class Run
    {
        public required TaskCompletionSource Completion;
        public readonly CancellationTokenSource Abort = new();
        public IKernelChannelTransport? Socket;
        public Action? CancelPoll;
        public required string Hello;
        public bool HelloSent;
        public PublicDeviceAccessGrant? Grant;
        public string? ExpiresAt;
        /// <summary>
        /// Moves from "authenticating" to "opening" to "online", and ends at "closed".
        /// </summary>
        public string Phase = "authenticating";
        public double LastMono;
        public double OpenDeadline;
        /// <summary>
        /// Monotonic-clock deadline taken from grant expiry; infinity until a grant is accepted.
        /// </summary>
        public double Deadline = double.PositiveInfinity;
        /// <summary>
        /// Id and ack deadline of the one heartbeat in flight; null when none is pending.
        /// </summary>
        public (string Id, double Deadline)? Heartbeat;
        public double NextHeartbeat = double.PositiveInfinity;
        /// <summary>
        /// null when idle, "fetch" while GetGrant runs, "ack" while awaiting ChannelRefreshed.
        /// </summary>
        public string? RefreshPhase;
        public double NextRefresh = double.PositiveInfinity;
        public string? RefreshId;
        public PublicDeviceAccessGrant? RefreshGrant;
        public double RefreshDeadline;
        public bool Renewable;
        public Task Chain = Task.CompletedTask;
        public int Queued;
        public double? LastInbound;
        public TaskCompletionSource<bool>? AckWaiter;
    }
}
