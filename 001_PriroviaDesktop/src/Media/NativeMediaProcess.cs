/*
 * Runs a native media child process and talks to it in Cdc1 packets (a JSON header plus a byte
 * payload) over its stdin and stdout, with all state touched only on the MediaLoop that created
 * the instance. An instance starts in one of three ways: CreateAsync spawns and binds a session,
 * PrewarmAsync spawns a standby that a later CreateAsync can take and bind, and Adopt wraps a
 * child handed over by ReleaseForHandoffAsync. Every outgoing request takes the next value of one
 * shared sequence counter and waits in `pending` under a 1200 ms timer that closes the whole
 * instance if no matching ack arrives. Packet checks each incoming event strictly and throws on
 * any violation, which the stdout handler turns into Close. A 100 ms heartbeat re-checks the lease
 * and sends refreshes, and Close fails all outstanding work, asks the child to close, schedules a
 * kill and notifies the session or the standby owner.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Processes;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Media;

public sealed class NativeMediaProcess : INativeStandbyHelper
{
    /// <summary>
    /// RequestAsync refuses a new request once this many are waiting for acks, so the 33rd
    /// concurrent request closes the instance.
    /// </summary>
    private const int MaxPending = 32;
    /// <summary>
    /// Limits the encoded bytes of unacknowledged requests: with 500 KiB already pending, a 20 KiB
    /// request fails the check `bytes.Length &gt; MaxPendingBytes - pendingBytes` and closes the
    /// instance.
    /// </summary>
    private const int MaxPendingBytes = 512 * 1024;
    /// <summary>
    /// Reused as the cap for handoff leftover bytes, preview send size and kind-5 peer payloads on
    /// lanes 1 and 3.
    /// </summary>
    public const int MaxHandoffPendingBytes = 64 * 1024;
    /// <summary>
    /// Exactly "attempt_" plus 64 lowercase hex digits; `\z` matches only at the absolute end, so a
    /// trailing newline is rejected, unlike `$`.
    /// </summary>
    private static readonly Regex BindingPattern = new(
        "^attempt_[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allowed frame codecs: H.264 "avc1.42e0" plus two hex digits, or HEVC "hev1.1.6." with an L
    /// or H level and ".B0"; Packet maps ".H" to tier 1 and anything else to tier 0.
    /// </summary>
    private static readonly Regex CodecPattern = new("^(?:avc1\\.42e0[0-9a-f]{2}|hev1\\.1\\.6\\.(?:L(?:30|60|63|90|93|120|123|150|153)|H(?:120|123|150|153))\\.B0)\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Between 1 and 512 printable ASCII characters from '!' to '~', so spaces and control
    /// characters are rejected.
    /// </summary>
    private static readonly Regex Token = new(
        "^[!-~]{1,512}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each list names the fields KnownFields requires for one event; extra fields are only
    /// reported, never rejected.
    /// </summary>
    private static readonly string[] ReadyFields =
        { "event", "protocol", "decoder", "profileLevelId" };
    private static readonly string[] AckRequiredFields =
        { "event", "sequence", "monoMs" };
    private static readonly string[] AckOptionalFields =
        { "bufferedAmount", "channel", "stats", "sent" };
    private static readonly string[] PeerFields =
        { "event", "kind", "lane", "channel", "state", "mid", "mline", "binary", "ufrag" };
    private static readonly string[] CodecFailureFields =
        { "event", "codec" };
    /// <summary>
    /// "rtp" must be present as a key, but Packet accepts a JSON null value for it.
    /// </summary>
    private static readonly string[] FrameFields =
        { "event", "sequence", "key", "receivedAtMonoMs", "emittedAtMonoMs", "rtp", "codec" };

    private static Exception Invalid() => NativeMediaException.InvalidError();
    /// <summary>
    /// Factories must run on a MediaLoop, and child callbacks reach this instance only through
    /// loop.Post, so fields are read and written from that loop alone.
    /// </summary>
    private static MediaLoop CurrentLoop() =>
        SynchronizationContext.Current as MediaLoop ??
        throw new InvalidOperationException("native-media-loop-required");

    /// <summary>
    /// Spawning goes through this replaceable delegate; Spawn turns any exception it throws into a
    /// null child.
    /// </summary>
    internal static Func<string, INativeMediaChild> SpawnChild =
        executable => new NativeMediaChildProcess(executable);

    /// <summary>
    /// Now is the monotonic clock used for timers, ages and round trips; Wall is used only to check
    /// lease expiry.
    /// </summary>
    internal static Func<double> Now = () => MonoClock.NowMs;
    internal static Func<double> Wall = () => MonoClock.WallMs;
    public static Action<string> Warn = line => System.Diagnostics.Trace.TraceWarning(line);
    private readonly MediaLoop loop;
    private NativeMediaProcessOptions? session;
    /// <summary>
    /// HEVC tiers allowed for the bound session. Empty means frames must be H.264 and a
    /// codecFailure event is refused.
    /// </summary>
    private IReadOnlyList<int> sessionTiers = Array.Empty<int>();
    private readonly string executable;
    private Action? standbyClosed;
    /// <summary>
    /// Raw standby flag; the public Standby property also needs the instance open and unbound.
    /// </summary>
    private bool standby;
    private bool fromStandby;
    private readonly INativeMediaChild? child;
    private readonly Cdc1.Reader reader;
    /// <summary>
    /// Requests waiting for an ack, keyed by the sequence number sent with them.
    /// </summary>
    private readonly Dictionary<long, Pending> pending = new();
    /// <summary>
    /// Frames delivered but not yet acknowledged, mapped to payload length; Packet allows at most
    /// 16 entries and 8 MiB in total.
    /// </summary>
    private readonly Dictionary<long, int> frames = new();
    private long frameBytes;
    /// <summary>
    /// Frame sequence numbers must rise strictly; an equal or lower one is invalid.
    /// </summary>
    private long highestFrame;
    /// <summary>
    /// Shared by every request and the final close command. An adopted instance continues from the
    /// handed-over value.
    /// </summary>
    private long sequence;
    private long pendingBytes;
    private bool closed;
    private bool ready;
    private bool initialized;
    /// <summary>
    /// Stops a second lease refresh from starting while one is still awaiting its ack.
    /// </summary>
    private bool leasePending;
    /// <summary>
    /// Until OfferAsync sets this, peer events are queued in deferredChannels, and frames and codec
    /// failures are rejected.
    /// </summary>
    private bool offered;
    private bool codecFailureReceived;
    private bool exitedFlag;
    private bool handingOff;
    /// <summary>
    /// Milliseconds added to a child monotonic timestamp to get a local Now() value; set by
    /// CalibrateAsync.
    /// </summary>
    private double? offset;
    /// <summary>
    /// Both start at negative infinity so the first warning of each kind is always emitted.
    /// </summary>
    private double lastAgeNotice = double.NegativeInfinity;
    private double lastStatsNotice = double.NegativeInfinity;
    private IMediaTimer? heartbeat;
    private IMediaTimer? killTimer;
    private List<NativePeerEvent> deferredChannels = new();
    /// <summary>
    /// Asynchronous continuations stop awaiting code from running inline inside Close or Packet
    /// while they change state.
    /// </summary>
    private readonly TaskCompletionSource exited =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource readyCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenRegistration abortRegistration;
    private const int MaxUnknownFieldNotices = 16;
    private HashSet<string>? unknownFieldNotices;
    /// <summary>
    /// Upper bound SendPreviewAsync accepts for the reported buffered amount on a preview send.
    /// </summary>
    public const long PreviewBufferLimit = 4194304L;

    public static async Task<NativeMediaProcess> CreateAsync(NativeMediaProcessOptions options)
    {
        // Checks run before any process is touched, so invalid options throw without side effects.
        var loop = CurrentLoop();
        if (!BindingPattern.IsMatch(options.Binding)) throw Invalid();
        // Null is allowed, and InitializeAsync then sends "42e033".
        if (options.ProfileLevelId is not null &&
            options.ProfileLevelId is not "42e033" and not "42e034") throw Invalid();
        var tiers = options.HevcTiers;
        // At most two distinct tiers, each 0 or 1: [1,0] passes, while [1,1] or [2] throws.
        if (tiers is not null &&
            (tiers.Count > 2 ||
                tiers.Distinct().Count() != tiers.Count ||
                tiers.Any(tier => tier is not 0 and not 1)))
        {
            throw Invalid();
        }
        // A data-only session may not ask for HEVC tiers or reuse a standby.
        if (options.DataOnly &&
            ((tiers is not null && tiers.Count > 0) || options.TakeStandby is not null))
        {
            throw Invalid();
        }
        // Preview is allowed only together with DataOnly.
        if (options.Preview && !options.DataOnly) throw Invalid();
        options.Authority();
        options.Signal.ThrowIfCancellationRequested();
        // A standby is reused only if it is still open, unbound and for the same executable. If
        // binding fails, its exit is awaited and a fresh child is spawned instead. A taken
        // instance that fails the check is closed only when it is unbound.
        var taken = options.TakeStandby?.Invoke();
        if (taken is not null)
        {
            if (taken.standby && !taken.closed && taken.session is null && taken.executable == options.Executable)
            {
                try { return await taken.BindAsync(options); }
                catch { await taken.Finished; }
            }
            else if (taken.session is null) taken.Close();
            // Authority and cancellation are checked again because the standby attempt may have
            // awaited.
            options.Authority();
            options.Signal.ThrowIfCancellationRequested();
        }
        // A null child makes the constructor post Close, so readyCompletion fails and the catch
        // below cleans up.
        var spawned = Spawn(options.Executable);
        var owner = new NativeMediaProcess(loop, options.Executable, options, spawned);
        try
        {
            // The heartbeat starts only after ready, initialize and calibration succeed, because a
            // lease request sent before ready would fail and close the instance.
            await owner.readyCompletion.Task;
            await owner.InitializeAsync();
            await owner.CalibrateAsync();
            owner.heartbeat = loop.Interval(owner.Tick, 100);
            return owner;
        }
        catch
        {
            // Failures close the instance and wait for Finished before rethrowing, so the caller
            // sees the error only once the child is marked exited.
            owner.Close();
            await owner.Finished;
            throw;
        }
    }

    public static async Task<NativeMediaProcess> PrewarmAsync(
        string executable, NativeStandbyFormats formats, Action onClosed)
    {
        var loop = CurrentLoop();
        // A standby must announce one of the two supported H.264 profile-level ids.
        if (string.IsNullOrEmpty(executable) ||
            formats is null ||
            formats.ProfileLevelId is not ("42e033" or "42e034"))
        {
            throw Invalid();
        }
        var spawned = Spawn(executable);
        var owner = new NativeMediaProcess(loop, executable, null, spawned)
        {
            standbyClosed = onClosed
        };
        try
        {
            await owner.readyCompletion.Task;
            // "prepare" carries the formats a later session will need, so BindAsync can skip
            // calibration when the offset is already set.
            await owner.RequestAsync("prepare", new JsonObject
            {
                ["profileLevelId"] = formats.ProfileLevelId,
                ["hevc"] = formats.Hevc
            });
            await owner.CalibrateAsync();
            // The child may close after the last reply arrives, so this check stops a dead
            // instance from becoming a standby.
            if (owner.closed) throw Invalid();
            // Standby stays false until the instance is fully ready, so TakeStandby callers never
            // bind a half-started process.
            owner.standby = true;
            return owner;
        }
        catch
        {
            owner.Close();
            await owner.Finished;
            throw;
        }
    }

    private static INativeMediaChild? Spawn(string executable)
    {
        // A failed spawn yields null, and the constructor then closes the instance and completes
        // Finished.
        try { return SpawnChild(executable); }
        catch { return null; }
    }

    public static NativeMediaProcess Adopt(
        NativeMediaHandoff handoff, Func<NativeMediaHandoff, INativeMediaChild> adopt)
    {
        var loop = CurrentLoop();
        // 9007199254740991 is 2^53-1, the largest safe JavaScript integer; the handed-over
        // sequence must leave room for at least one more request.
        if (handoff.Sequence is < 1 or >= 9007199254740991 ||
            handoff.Pending.Length > MaxHandoffPendingBytes) throw Invalid();
        var child = adopt(handoff);
        // Passing adoptedSequence marks the instance ready at once, because ReleaseForHandoffAsync
        // accepts only a standby that had already received its ready event.
        var owner = new NativeMediaProcess(
            loop, handoff.Executable, null, child, handoff.Sequence);
        if (handoff.Pending.Length > 0)
        {
            // Bytes of a packet cut off at the handoff are fed to the new reader first, so later
            // stdout data completes that packet.
            try { owner.reader.Push(handoff.Pending); }
            catch { owner.Close(); throw Invalid(); }
        }
        // A replayed packet may already have closed the instance through Packet.
        if (owner.closed) throw Invalid();
        owner.standby = true;
        return owner;
    }

    /// <summary>
    /// The raw handle values become owned handles (ownsHandle true), so disposing the adopted child
    /// closes them.
    /// </summary>
    public static INativeMediaChild AdoptChild(NativeMediaHandoff handoff) =>
        NativeMediaChildProcess.Adopt(
            new SafeProcessHandle((nint)handoff.Process, true),
            handoff.ProcessId, new SafeFileHandle((nint)handoff.Stdin, true),
            new SafeFileHandle((nint)handoff.Stdout, true), handoff.Executable);

    public async Task<NativeMediaHandoff?> ReleaseForHandoffAsync(
        SafeProcessHandle target, Action<NativeMediaDetached>? retain = null)
    {
        // Only an idle standby whose child supports handoff, with no pending requests or
        // unacknowledged frames, can be released; anything else is closed and yields null.
        if (!Standby || handingOff ||
            child is not INativeMediaChildHandoff handoff ||
            pending.Count > 0 || frames.Count > 0)
        {
            Close();
            return null;
        }
        handingOff = true;
        // Clearing standby and standbyClosed first keeps the instance from being taken or
        // reporting its close while detaching.
        standby = false;
        standbyClosed = null;
        NativeMediaDetached? detached = null;
        try
        {
            // Detach runs on the thread pool. After the await, packets may have arrived, so the
            // idle conditions are checked again.
            detached = await Task.Run(handoff.Detach);
            if (closed || pending.Count > 0 || frames.Count > 0) throw Invalid();
            // Leftover bytes of a partly read packet travel with the handoff, where Adopt replays
            // them.
            var partial = reader.TakePartial();
            if (partial.Length > MaxHandoffPendingBytes) throw Invalid();
            // The process handle is duplicated as non-inheritable, and stdin and stdout as
            // inheritable, into the target process.
            var process = ProcessHandles.DuplicateInto(detached.Process, target, false);
            var stdin = ProcessHandles.DuplicateInto(detached.Stdin, target, inheritable: true);
            var stdout = ProcessHandles.DuplicateInto(detached.Stdout, target, inheritable: true);
            var transfer = new NativeMediaHandoff(
                executable, detached.ProcessId, process, stdin, stdout, sequence, partial);
            (retain ?? RetainUntilExit)(detached);
            detached = null;
            // Inert, not Close, so no close command or kill reaches the child that has been handed
            // over.
            Inert();
            return transfer;
        }
        catch
        {
            detached?.Dispose();
            Inert();
            return null;
        }
    }

    public static void RetainUntilExit(NativeMediaDetached detached)
    {
        // The wait handle borrows the process handle with ownsHandle false, so disposing the event
        // does not close the process handle.
        var signal = new ManualResetEvent(false)
        {
            SafeWaitHandle = new SafeWaitHandle(detached.Process.DangerousGetHandle(), false)
        };
        RegisteredWaitHandle? registration = null;
        int done = 0;
        // One-shot wait: when the process exits, its job and process handles are disposed.
        registration = ThreadPool.RegisterWaitForSingleObject(
            signal, (_, _) =>
            {
                // The exchange lets cleanup run only once. If the callback fires before
                // registration is assigned, unregistering is skipped.
                if (Interlocked.Exchange(ref done, 1) != 0) return;
                detached.Job.Dispose();
                detached.Process.Dispose();
                registration?.Unregister(null);
                signal.Dispose();
            }, null, Timeout.Infinite, true);
    }

    /// <summary>
    /// Same teardown as Close, except it sends nothing to the child, schedules no kill, calls no
    /// close callback and completes Finished at once.
    /// </summary>
    private void Inert()
    {
        closed = true;
        standby = false;
        standbyClosed = null;
        heartbeat?.Cancel();
        heartbeat = null;
        var error = new NativeMediaException("desktop-native-media-closed");
        readyCompletion.TrySetException(error);
        // Reading Exception marks the failed task as observed, so its exception is not reported as
        // unobserved.
        _ = readyCompletion.Task.Exception;
        foreach (var request in pending.Values)
        {
            request.Timer.Cancel();
            request.Completion.TrySetException(error); _ = request.Completion.Task.Exception;
        }
        pending.Clear();
        pendingBytes = 0;
        frames.Clear();
        frameBytes = 0;
        deferredChannels = new List<NativePeerEvent>();
        exitedFlag = true;
        exited.TrySetResult();
    }

    public string Executable => executable;

    public bool Standby => standby && !closed && session is null;
    public bool FromStandby => fromStandby;
    public bool Closed => closed;
    public Task Finished => exited.Task;

    /// <summary>
    /// Turns a standby into a session instance; fromStandby records that the process was reused.
    /// </summary>
    private async Task<NativeMediaProcess> BindAsync(NativeMediaProcessOptions options)
    {
        standby = false;
        standbyClosed = null;
        fromStandby = true;
        SetSession(options);
        try
        {
            // If the signal is already cancelled, Close makes InitializeAsync fail through
            // Current.
            if (options.Signal.IsCancellationRequested) Close();
            await InitializeAsync();
            // The offset measured while prewarming is reused, so calibration is repeated only if
            // it is missing.
            if (offset is null) await CalibrateAsync();
            heartbeat = loop.Interval(Tick, 100);
            return this;
        }
        catch
        {
            Close();
            throw;
        }
    }
    private void SetSession(NativeMediaProcessOptions options)
    {
        session = options;
        // The tiers are copied into a fixed list, so later changes to the options' list do not
        // affect frame checks.
        sessionTiers = new FixedList<int>((options.HevcTiers ?? Array.Empty<int>()).ToArray());
        // Cancellation callbacks may run on any thread, so Close is posted onto the loop.
        abortRegistration = options.Signal.Register(() => loop.Post(Close));
    }
    private async Task InitializeAsync()
    {
        var options = Options;
        var request = new JsonObject
        {
            ["binding"] = options.Binding,
            ["bypassVpn"] = options.BypassVpn,
            ["profileLevelId"] = options.ProfileLevelId ?? "42e033"
        };
        // hevcTiers is sent only when tiers were requested; without it the request names only the
        // H.264 profile.
        if (sessionTiers.Count > 0) request["hevcTiers"] = new JsonArray(
            sessionTiers.Select(tier => (JsonNode)tier).ToArray());
        if (options.DataOnly) request["dataOnly"] = true;
        if (options.Preview) request["preview"] = true;
        request["iceServers"] = new JsonArray(
            options.IceServers.Select(server => (JsonNode)new JsonObject
            {
                ["urls"] = new JsonArray(
                    server.Urls.Select(url => (JsonNode)url).ToArray()),
                ["username"] = server.Username,
                ["credential"] = server.Credential
            }).ToArray());
        // The lease is checked and attached here, so initialize fails when the authority has
        // expired.
        request["lease"] = Lease();
        await RequestAsync("initialize", request);
        initialized = true;
    }
    private async Task CalibrateAsync()
    {
        // Up to three clock round trips. A reply counts only if the round trip takes 100 ms or
        // less. For example, sent at local 10000 with the child reporting monoMs 4000 gives offset
        // 5999, so a child time of 4050 maps to local 10049.
        for (var attempt = 0; attempt < 3 && offset is null; attempt++)
        {
            var reply = await RequestAsync("clock");
            if (reply.Received - reply.Sent <= 100)
            {
                offset = reply.Sent - JsonShape.Integer(
                    reply.Value["monoMs"], Invalid, 9007199254740991) - 1;
            }
        }
        // If all three round trips exceed 100 ms, startup fails.
        if (offset is null) throw Invalid();
    }
    /// <summary>
    /// Throws for an unbound standby, so session-only operations fail there.
    /// </summary>
    private NativeMediaProcessOptions Options => session ?? throw Invalid();

    private NativeMediaProcess(MediaLoop loop, string executable,
        NativeMediaProcessOptions? options,
        INativeMediaChild? spawned, long? adoptedSequence = null)
    {
        this.loop = loop;
        this.executable = executable;
        // Every complete packet the reader decodes is handed to Packet, whose exceptions reach the
        // push handler below.
        reader = new Cdc1.Reader(Packet);
        if (options is not null) SetSession(options);
        if (adoptedSequence is { } adopted)
        {
            ready = true;
            sequence = adopted;
            readyCompletion.TrySetResult();
        }
        else
        {
            // A child that is not ready within 5 s is closed. The continuation cancels the timer
            // once readyCompletion settles, whether it succeeded or failed.
            var startTimer = loop.Schedule(Close, 5000);
            readyCompletion.Task.ContinueWith(
                _ => startTimer.Cancel(), TaskScheduler.Default);
        }
        child = spawned;
        // A null child never calls the exit callback, so Finished is completed here.
        if (child is null) loop.Post(() =>
        {
            Close();
            exitedFlag = true;
            exited.TrySetResult();
        });
        else child.Start(bytes => loop.Post(() =>
            {
                if (closed) return;
                try { reader.Push(bytes); }
                catch { Close(); }
            }), () => loop.Post(() =>
            {
                if (closed) return;
                // Errors from a truncated last packet are ignored because Close follows anyway.
                try { reader.Finish(); }
                catch { }
                Close();
            }), () => loop.Post(Close), () => loop.Post(() =>
            {
                Close();
                killTimer?.Cancel();
                killTimer = null;
                exitedFlag = true;
                exited.TrySetResult();
            }));
        // An options signal already cancelled closes the instance before the factory awaits
        // anything.
        if (options is not null && options.Signal.IsCancellationRequested) Close();
    }

    private JsonObject Lease()
    {
        // The remaining lease is floored to whole ms and passed through JsonShape.Integer with a
        // 900000 bound. Zero remaining time, an expiry that is not a safe integer, or an expiry at
        // or before Wall() all throw.
        var authority = Options.Authority();
        var remaining = JsonShape.Integer(
            Math.Floor(authority.RemainingLeaseMs), Invalid,
            900000);
        var expiresAt = RelayCredentialRefresh.ParseExpiryMs(authority.ExpiresAt);
        if (remaining == 0 || !JsNumber.IsSafeInteger(expiresAt) || expiresAt <= Wall())
        {
            throw Invalid();
        }
        return new JsonObject
        {
            ["remainingMs"] = (long)remaining,
            ["expiresAtMs"] = (long)expiresAt,
            ["sentAtMs"] = (long)Wall()
        };
    }

    /// <summary>
    /// Called before every request and packet. A throw here is how lease expiry or a closed state
    /// reaches callers and Tick.
    /// </summary>
    private void Current()
    {
        if (closed) throw Invalid();
        if (session is not null) Lease();
    }
    /// <summary>
    /// Runs every 100 ms once started. A failed lease check closes the instance; otherwise at most
    /// one refresh is in flight.
    /// </summary>
    private void Tick()
    {
        if (closed) return;
        try
        {
            Current();
            if (!leasePending) { leasePending = true; _ = RefreshLeaseAsync(); }
        }
        catch { Close(); }
    }
    private async Task RefreshLeaseAsync()
    {
        try
        {
            // A refused or timed-out refresh closes the instance; the finally lets the next tick
            // try again.
            await RequestAsync("lease", new JsonObject
            {
                ["lease"] = Lease()
            });
        }
        catch { Close(); }
        finally { leasePending = false; }
    }
    /// <summary>
    /// Never throws directly. Failures close the instance and return a failed task, or the already
    /// created completion, which Close has failed.
    /// </summary>
    private Task<Reply> RequestAsync(
        string command, JsonObject? values = null, byte[]? payload = null)
    {
        Task<Reply>? blocked = null;
        try
        {
            Current();
            // The sequence must stay below 2^53-1 so it stays a safe JavaScript integer.
            if (!ready || pending.Count >= MaxPending || sequence >= 9007199254740991) throw Invalid();
            // The sequence number is used up before the size check, so a refused request still
            // takes a number.
            var seq = ++sequence;
            values ??= new JsonObject();
            values["command"] = command;
            values["sequence"] = seq;
            var bytes = Cdc1.Encode(values, payload ?? Array.Empty<byte>());
            if (bytes.Length > MaxPendingBytes - pendingBytes) throw Invalid();
            var completion = new TaskCompletionSource<Reply>(TaskCreationOptions.RunContinuationsAsynchronously);
            blocked = completion.Task;
            // No ack within 1200 ms closes the whole instance, not just this request.
            var timer = loop.Schedule(Close, 1200);
            // The entry is recorded before Write, so a Write exception still leaves a completion
            // that Close can fail.
            pending[seq] = new Pending
            {
                Bytes = bytes.Length, Sent = Now(),
                Timer = timer, Completion = completion
            };
            pendingBytes += bytes.Length;
            child!.Write(bytes);
            return blocked;
        }
        catch (Exception error)
        {
            Close();
            return blocked ?? Task.FromException<Reply>(error);
        }
    }
    private void Packet(JsonObject value, byte[] payload)
    {
        Current();
        var kind = JsonShape.String(value["event"]);
        // ready must come first and only once, with protocol 1, decoder "H264", profile "42e034"
        // and no payload; it releases readyCompletion.
        if (kind == "ready")
        {
            KnownFields(value, "ready", ReadyFields);
            if (ready || payload.Length > 0 ||
                JsonShape.Number(value["protocol"]) != 1 ||
                JsonShape.String(value["decoder"]) != "H264" ||
                JsonShape.String(value["profileLevelId"]) != "42e034")
                throw Invalid();
            ready = true;
            readyCompletion.TrySetResult();
            return;
        }
        if (!ready) throw Invalid();
        // Ack fields are checked even when unused, and an ack for an unknown sequence is invalid.
        if (kind == "ack")
        {
            if (payload.Length > 0) throw Invalid();
            KnownFields(value, "ack",
                AckRequiredFields, AckOptionalFields);
            var request = JsonShape.Integer(value["sequence"], Invalid, 9007199254740991);
            pending.TryGetValue(request, out var entry);
            JsonShape.Integer(value["monoMs"], Invalid, 9007199254740991);
            if (entry is null) throw Invalid();
            if (value.ContainsKey("bufferedAmount"))
            {
                JsonShape.Integer(
                    value["bufferedAmount"], Invalid,
                    4194304);
            }
            if (value.ContainsKey("channel"))
            {
                JsonShape.Integer(
                    value["channel"], Invalid, 9007199254740991);
            }
            if (value.ContainsKey("sent")) JsonShape.Boolean(value["sent"], Invalid);
            // A stats payload that fails to parse fails only this request's task, with a
            // rate-limited warning, instead of closing the instance.
            var refusal = value.ContainsKey("stats") ? StatsRefusal(value["stats"]) : null;
            pending.Remove(request);
            pendingBytes -= entry.Bytes;
            entry.Timer.Cancel();
            if (refusal is not null)
            {
                NoteStatsRefusal(refusal);
                entry.Completion.TrySetException(new NativeMediaException("desktop-native-stats-invalid"));
            }
            else entry.Completion.TrySetResult(new Reply(value, entry.Sent, Now()));
        }
        else if (kind == "peer")
        {
            // Peer events need a bound session. Kind ranges over 0 to 7 and lane over 0 to 3. Lane
            // 3 or kind 7 is allowed only for preview sessions on lane 3 with kind 4, 5 or 7.
            if (session is null) throw Invalid();
            KnownFields(value, "peer", PeerFields);
            var peerKind = (int)JsonShape.Integer(value["kind"], Invalid, 7);
            var lane = (int)JsonShape.Integer(
                value["lane"], Invalid, 3);
            var binary = JsonShape.Boolean(value["binary"], Invalid);
            if ((lane == 3 || peerKind == 7) &&
                !(Options.Preview && lane == 3 && peerKind is (4 or 5 or 7)))
            {
                throw Invalid();
            }
            // Payload limit by kind: 0 is 96 KiB, 1 is 4 KiB, 5 is 64 KiB on lanes 1 and 3 and 16
            // KiB otherwise, and all other kinds allow no payload. For example, a 20 KiB kind-5
            // payload on lane 2 is invalid.
            var limit = peerKind == 0 ? 96 * 1024 :
                peerKind == 1 ? 4 * 1024 :
                peerKind == 5 ? (lane is 1 or 3
                    ? MaxHandoffPendingBytes : 16 * 1024) : 0;
            var mid = JsonShape.String(value["mid"]);
            var fragmentNode = value["ufrag"];
            var fragment = JsonShape.String(fragmentNode);
            // Kinds that allow a payload must carry one. binary is allowed only for kind 5 on
            // lanes 2 and 3, and a present ufrag must be 1 to 256 characters.
            if (mid is null || mid.Length > 128 || payload.Length > limit ||
                (fragmentNode is not null &&
                    (fragment is null || fragment.Length is <= 0 or > 256)) ||
                limit > 0 && payload.Length == 0 ||
                binary && (peerKind != 5 || lane is not (2 or 3))) throw Invalid();
            var channel = JsonShape.Integer(
                value["channel"], Invalid, 9007199254740991);
            var state = (int)JsonShape.Integer(
                value["state"], Invalid, 3);
            // An mline of -1 means no index; otherwise it must be 0 to 8.
            var index = JsonShape.Number(value["mline"]) == -1
                ? null
                : (int?)JsonShape.Integer(value["mline"], Invalid, 8);
            var peer = new NativePeerEvent(
                peerKind, lane, channel, state, mid, index, fragment,
                binary, payload);
            // Before the offer, only kind 4 with state 0 is queued, up to 8 events; OfferAsync
            // replays them.
            if (!offered)
            {
                if (peerKind != 4 || peer.State != 0 ||
                    deferredChannels.Count >= 8) throw Invalid();
                deferredChannels.Add(peer);
                return;
            }
            Options.OnPeer(peer);
        }
        else if (kind == "codecFailure")
        {
            KnownFields(value, "codecFailure", CodecFailureFields);
            // Accepted once per instance, after initialize and offer, only for "H265" and only
            // when the session requested tiers.
            if (!initialized || !offered || codecFailureReceived ||
                payload.Length > 0 ||
                JsonShape.String(value["codec"]) != "H265" ||
                sessionTiers.Count == 0) throw Invalid();
            codecFailureReceived = true;
            Options.OnCodecFailure?.Invoke();
        }
        else if (kind == "frame")
        {
            // Frames need initialize, offer, a clock offset and a payload, and are refused for
            // data-only sessions.
            KnownFields(value, "frame", FrameFields);
            if (!initialized || !offered || offset is null || payload.Length == 0 ||
                Options.DataOnly) throw Invalid();
            var codec = JsonShape.String(value["codec"]);
            // An HEVC codec must match an allowed tier: with sessionTiers [0], "hev1.1.6.H120.B0"
            // maps to tier 1 and is rejected.
            if (codec is null || !CodecPattern.IsMatch(codec) ||
                (codec.StartsWith("hev1.", StringComparison.Ordinal) &&
                    !sessionTiers.Contains(
                        codec.Contains(".H", StringComparison.Ordinal) ? 1 : 0)))
            {
                throw Invalid();
            }
            var frame = JsonShape.Integer(value["sequence"], Invalid, 9007199254740991);
            var received = JsonShape.Integer(value["receivedAtMonoMs"], Invalid, 9007199254740991);
            var emitted = JsonShape.Integer(value["emittedAtMonoMs"], Invalid, 9007199254740991);
            // Child receive time converted to local time. For example, received 4050 with offset
            // 5999 at Now() 10100 gives an age of 51 ms.
            var localReceived = received + offset.Value;
            var age = Now() - localReceived;
            // At most 16 unacknowledged frames (the bound is MaxUnknownFieldNotices) and 8 MiB of
            // their payloads are allowed.
            if (frame <= highestFrame || emitted < received ||
                frames.Count >= MaxUnknownFieldNotices ||
                payload.Length > 8388608L - frameBytes) throw Invalid();
            highestFrame = frame;
            // The frame is recorded before any ack, so AcknowledgeFrameAsync, including the one
            // below, can find it.
            frames[frame] = payload.Length;
            frameBytes += payload.Length;
            // A frame more than 1 ms in the future or more than 250 ms old is not delivered but
            // acknowledged as rejected. The warning is limited to one per 5 s, with the age
            // clamped to ±60000 ms.
            if (age is < -1 or > 250)
            {
                var warningTime = Now();
                if (warningTime - lastAgeNotice >= 5000)
                {
                    lastAgeNotice = warningTime;
                    Warn(new JsonObject
                    {
                        ["event"] = "desktop.native-frame-age",
                        ["stage"] = "native-process",
                        ["reason"] = age < -1 ? "future" : "stale",
                        ["ageMs"] = Math.Max(-60000, Math.Min(60000, JsNumber.Round(age)))
                    }.ToJsonString());
                }
                _ = AckOrClose(frame, false);
                return;
            }
            // key and rtp are parsed only for delivered frames; rtp is null or a value from 0 to
            // 2^32-1.
            var key = JsonShape.Boolean(value["key"], Invalid);
            var rtp = value["rtp"] is null ? null : (long?)JsonShape.Integer(value["rtp"], Invalid, 0xffffffffL);
            Options.OnFrame(new NativeFrame(
                frame, key, rtp, payload,
                codec, localReceived));
        }
        else throw Invalid();
    }

    /// <summary>
    /// Counts required fields (throwing if one is missing) plus optional fields present. If that
    /// equals the object's size there are no extra keys; otherwise each extra key is reported.
    /// </summary>
    private void KnownFields(
        JsonObject value, string @event, string[] required, string[]? optional = null)
    {
        var expected = 0;
        foreach (var name in required)
        {
            if (!value.ContainsKey(name)) throw Invalid();
            expected++;
        }
        if (optional is not null)
        {
            foreach (var name in optional) if (value.ContainsKey(name)) expected++;
        }
        if (value.Count == expected) return;
        foreach (var entry in value)
        {
            if (Array.IndexOf(required, entry.Key) >= 0) continue;
            if (optional is not null && Array.IndexOf(optional, entry.Key) >= 0) continue;
            NoteUnknownField(@event, entry.Key);
        }
    }

    private void NoteUnknownField(string @event, string name)
    {
        // Names longer than 40 characters, or with anything but ASCII letters, digits, '-' or '_',
        // are reported as "other".
        var safe = name.Length is > 0 and <= 40 &&
            name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? name
            : "other";
        unknownFieldNotices ??= new HashSet<string>(StringComparer.Ordinal);
        // At most 16 distinct event.field pairs are ever warned about, each only once.
        if (unknownFieldNotices.Count >= MaxUnknownFieldNotices ||
            !unknownFieldNotices.Add(@event + "." + safe)) return;
        Warn(new JsonObject
        {
            ["event"] = "desktop.native-event-field-ignored",
            ["stage"] = "native-process",
            ["reason"] = "unknown " + @event + "." + safe
        }.ToJsonString());
    }

    private static string? StatsRefusal(JsonNode? stats)
    {
        // Any parse exception becomes a reason string; null means the stats are acceptable.
        try { NativeMediaStats.Parse(stats); return null; }
        catch (Exception error) { return NativeMediaStats.Reason(error); }
    }

    private void NoteStatsRefusal(string reason)
    {
        var now = Now();
        // Emits at most one stats warning per 5 s.
        if (now - lastStatsNotice < 5000) return;
        lastStatsNotice = now;
        Warn(new JsonObject
        {
            ["event"] = "desktop.native-stats-refused",
            ["stage"] = "native-process",
            ["reason"] = reason
        }.ToJsonString());
    }

    /// <summary>
    /// Fire-and-forget acknowledgement whose failure closes the instance instead of going
    /// unobserved.
    /// </summary>
    private async Task AckOrClose(long frame, bool accepted)
    {
        try { await AcknowledgeFrameAsync(frame, accepted); }
        catch { Close(); }
    }
    /// <summary>
    /// Allowed once. Peers queued earlier are replayed before the offer request, with Current
    /// checked before each one in case OnPeer closed the instance. Any failure closes and rethrows.
    /// </summary>
    public async Task OfferAsync()
    {
        try
        {
            Current();
            if (offered) throw Invalid();
            offered = true;
            // The queue is swapped out before the replay. offered is already true, so new peers go
            // straight to OnPeer.
            var deferred = deferredChannels;
            deferredChannels = new List<NativePeerEvent>();
            foreach (var peer in deferred)
            {
                Current();
                Options.OnPeer(peer);
            }
            await RequestAsync("offer");
        }
        catch { Close(); throw; }
    }
    /// <summary>
    /// The SDP travels as the UTF-8 payload, not in the JSON header.
    /// </summary>
    public Task AnswerAsync(string sdp)
        => RequestAsync("answer", payload: Encoding.UTF8.GetBytes(sdp));
    /// <summary>
    /// A missing mid is sent as an empty string and a missing mline as -1, matching the peer event
    /// convention.
    /// </summary>
    public Task CandidateAsync(string sdp, string? mid,
        int? mline, string? usernameFragment)
        => RequestAsync("ice", new JsonObject
        {
            ["sdp"] = sdp, ["mid"] = mid ?? "", ["mline"] = mline ?? -1,
            ["ufrag"] = usernameFragment
        });
    public async Task<long> SendAsync(
        int lane, long channel, byte[] bytes, bool binary)
    {
        // Only lanes 0 to 2; lane 3 goes through SendPreviewAsync. The reply's bufferedAmount is
        // checked against 262144.
        if (lane is < 0 or > 2) throw Invalid();
        return JsonShape.Integer((await RequestAsync("send", new JsonObject
        {
            ["lane"] = lane, ["channel"] = channel, ["binary"] = binary
        }, bytes)).Value["bufferedAmount"],
            Invalid, 262144);
    }

    public async Task<long?> OpenPreviewAsync()
    {
        if (!Options.Preview) throw Invalid();
        var value = (await RequestAsync("open-preview")).Value;
        // A reply without a channel yields null.
        return value.ContainsKey("channel")
            ? JsonShape.Integer(
                value["channel"], Invalid, 9007199254740991)
            : null;
    }

    public Task ClosePreviewAsync(long channel)
    {
        // Returns a failed task rather than throwing, unlike the other preview methods.
        if (!Options.Preview) return Task.FromException(Invalid());
        return RequestAsync("close-preview", new JsonObject
        {
            ["channel"] = channel
        });
    }

    public async Task<(bool Sent, long BufferedAmount)> SendPreviewAsync(
        long channel, byte[] bytes, bool binary)
    {
        // Preview payloads must be 1 byte to 64 KiB; the reply must carry a sent flag and a
        // buffered amount within PreviewBufferLimit.
        if (!Options.Preview || bytes.Length > MaxHandoffPendingBytes || bytes.Length == 0)
        {
            throw Invalid();
        }
        var value = (await RequestAsync("send", new JsonObject
        {
            ["lane"] = 3,
            ["channel"] = channel,
            ["binary"] = binary
        }, bytes)).Value;
        return (JsonShape.Boolean(value["sent"], Invalid),
            JsonShape.Integer(value["bufferedAmount"],
                Invalid, PreviewBufferLimit));
    }

    /// <summary>
    /// Snapshot of pending request count and encoded bytes.
    /// </summary>
    public (int Messages, long Bytes) InFlight => (pending.Count, pendingBytes);
    public async Task<long> OpenSoundAsync()
        => JsonShape.Integer(
            (await RequestAsync("open-sound")).Value["channel"],
            Invalid, 9007199254740991);
    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> GetStatsAsync()
        => NativeMediaStats.Parse(
            (await RequestAsync("stats")).Value["stats"]);
    public async Task<long> BufferedAmountAsync(int lane, long channel)
        => JsonShape.Integer((await RequestAsync("buffered", new JsonObject
        {
            ["lane"] = lane, ["channel"] = channel
        })).Value["bufferedAmount"],
            Invalid, 262144);
    public Task CloseSoundAsync(long channel)
        => RequestAsync("close-sound", new JsonObject
        {
            ["channel"] = channel
        });
    public Task CloseServiceAsync(long channel)
        => RequestAsync("close-service", new JsonObject
        {
            ["channel"] = channel
        });
    public Task RequestKeyFrameAsync() => RequestAsync("key");
    public async Task RefreshRelayCredentialAsync(string username, string credential)
    {
        // Needs a completed initialize; both values must be Token strings.
        if (!initialized || username is null || credential is null ||
            !Token.IsMatch(username) ||
            !Token.IsMatch(credential))
        {
            throw Invalid();
        }
        await RequestAsync("relay-credential", new JsonObject
        {
            ["username"] = username,
            ["credential"] = credential
        });
    }
    public async Task AcknowledgeFrameAsync(long frame, bool accepted)
    {
        // The frame must still be outstanding. It is removed before the request, so a second ack
        // for the same frame throws and its bytes are freed even if the request fails.
        if (!frames.TryGetValue(frame, out var length)) throw Invalid();
        frames.Remove(frame); frameBytes -= length;
        await RequestAsync("frame-ack", new JsonObject
        {
            ["frame"] = frame,
            ["accepted"] = accepted
        });
    }

    /// <summary>
    /// Sent and Received are Now() values around the round trip, as used by CalibrateAsync.
    /// </summary>
    private sealed record Reply(JsonObject Value, double Sent, double Received);
    private sealed class Pending
    {
        public required int Bytes;
        public required double Sent;
        public required IMediaTimer Timer;
        public required TaskCompletionSource<Reply> Completion;
    }
    /// <summary>
    /// Idempotent. It fails the ready and pending tasks, sends a final close command, gives the
    /// child 500 ms to exit before a kill, then notifies either the session or the standby owner,
    /// ignoring their exceptions.
    /// </summary>
    public void Close()
    {
        if (closed) return;
        closed = true;
        abortRegistration.Dispose();
        heartbeat?.Cancel();
        heartbeat = null;
        var error = new NativeMediaException("desktop-native-media-closed");
        readyCompletion.TrySetException(error);
        _ = readyCompletion.Task.Exception;
        foreach (var request in pending.Values)
        {
            request.Timer.Cancel();
            request.Completion.TrySetException(error);
            _ = request.Completion.Task.Exception;
        }
        pending.Clear();
        pendingBytes = 0;
        frames.Clear();
        frameBytes = 0;
        deferredChannels = new List<NativePeerEvent>();
        try
        {
            // The close command is skipped when stdin is closed or the sequence is exhausted;
            // write errors are ignored.
            if (child?.StdinOpen == true && sequence < 9007199254740991)
            {
                child.End(Cdc1.Encode(new JsonObject
                {
                    ["command"] = "close",
                    ["sequence"] = ++sequence
                }, default));
            }
        }
        catch { }
        // The exit callback cancels this kill timer if the child exits first.
        if (child is { Exited: false } && !exitedFlag)
        {
            var current = child;
            killTimer = loop.Schedule(current.Kill, 500);
        }
        var close = standbyClosed;
        standbyClosed = null;
        standby = false;
        // A bound session gets OnClosed; otherwise the standby callback runs, cleared first so it
        // fires once.
        if (session is not null) { try { session.OnClosed(); } catch { } }
        else try { close?.Invoke(); } catch { }
    }
}
