/*
 * Feeds key and delta units through a replaceable decoder and holds at most one decoded frame
 * until it is presented. Submit checks each unit's type, size, parsed identity and authorization,
 * records it in the current generation's ledger under a rising sequence number, and hands the
 * decoder a copy. Output matches each decoded frame to its ledger entry, drops frames that are
 * late or unauthorized, and then either schedules or performs PresentLatest. A generation is a
 * decoder plus its ledger, and it is dropped on reset, backlog or error. Callbacks from a dropped
 * generation are ignored by reference comparison. An authorization refusal or a non-finite or
 * backward clock retires the decoder, after which Submit, Prepare, ReplaceCodec and PresentLatest
 * refuse work.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Timestamp carries the decoder's own sequence number, not a media time. Output uses a frame's
/// Timestamp to find its ledger entry.
/// </summary>
public sealed record KernelChunk(string Type, long Timestamp, byte[] Data);

/// <summary>
/// Tag reaches Present only when HasTag is true. A missing, non-finite or future ReceivedAt is
/// replaced by the clock reading taken at submit.
/// </summary>
public sealed record KernelAccessUnitMeta(double? ReceivedAt = null, object? Tag = null, bool HasTag = false);

/// <summary>
/// Codec and CreateDecoder are overwritten by ReplaceCodec. The other callbacks are host code that
/// the decoder calls synchronously.
/// </summary>
public sealed class KernelVideoDecoderOptions<TFrame>
    where TFrame : class, IKernelDecodedFrame
{
    public required KernelFrameSourceGate Gate { get; init; }
    public KernelFrameCodec? Codec { get; set; }
    public required Func<KernelFrameIdentity, bool> IsAuthorized { get; init; }
    /// <summary>
    /// The factory receives the frame output callback and the decoder error callback, and returns
    /// the running decoder instance.
    /// </summary>
    public required Func<Action<TFrame>, Action, IKernelDecoderInstance> CreateDecoder { get; set; }
    public required Action<TFrame, KernelFrameIdentity, object?> Present { get; set; }
    public required Action Clear { get; init; }
    public required Action<KernelFrameIdentity> OnFrameAvailable { get; init; }
    public required Func<Task> RequestKeyFrame { get; init; }
    public required Func<double> Now { get; init; }
    public Action<string, double>? Observe { get; init; }
    public Action<KernelDecoderRecoveryReason>? OnRecovery { get; init; }
    public Action? OnCodecFailure { get; init; }
    /// <summary>
    /// When this is set, Output only calls it and the host must call PresentLatest later. When it
    /// is null, Output presents at once.
    /// </summary>
    public Action? SchedulePresent { get; set; }
    public Action? OnSuperseded { get; set; }
}

public sealed class KernelVideoDecoder<TFrame>
    where TFrame : class, IKernelDecodedFrame
{
    private readonly KernelVideoDecoderOptions<TFrame> options;
    /// <summary>
    /// Null means the next accepted key unit creates a fresh decoder and ledger.
    /// </summary>
    private Generation? generation;
    /// <summary>
    /// The single decoded frame awaiting presentation, paired with its ledger entry. Replacing it
    /// closes the previous frame.
    /// </summary>
    private (TFrame Frame, PendingUnit Pending)? latest;
    private bool retired;
    private bool requestingKey;
    private bool codecFailureNotified;
    /// <summary>
    /// Starts true, so delta units are refused until a key unit arrives after construction or after
    /// any reset.
    /// </summary>
    private bool waitingForKey = true;
    /// <summary>
    /// Never reset, so sequence numbers stay unique across generations.
    /// </summary>
    private long timestamp;
    /// <summary>
    /// Clock allows equal readings and retires on a smaller one. For example, the readings 10, 12,
    /// 11 retire the decoder at 11.
    /// </summary>
    private double lastNow = double.NegativeInfinity;
    private double lastKeyRequest = double.NegativeInfinity;
    /// <summary>
    /// Time of the first soft reset since the last accepted unit. It drives the canvas clear after
    /// SoftRecoveryMs without a key unit.
    /// </summary>
    private double? softSince;

    /// <summary>
    /// Bounds both the ledger size and the decoder's own queue. Reaching either bound triggers
    /// backlog recovery.
    /// </summary>
    private const int MaxLedger = 16;
    private const double SoftRecoveryMs = 2000;

    public KernelVideoDecoder(KernelVideoDecoderOptions<TFrame> options) => this.options = options;

    public KernelVideoDecoderOptions<TFrame> Options => options;

    /// <summary>Notify once per codec that decoding failed.</summary>
    private void CodecFailure()
    {
        if (retired || codecFailureNotified) return;
        codecFailureNotified = true;
        try { options.OnCodecFailure?.Invoke(); } catch { }
    }

    /// <summary>Swap in a different codec and decoder factory. Retained output predates the new format
    /// and is released rather than shown; a retired lane refuses.</summary>
    public bool ReplaceCodec(KernelFrameCodec codec, Func<Action<TFrame>, Action, IKernelDecoderInstance> createDecoder)
    {
        // Checked again after Reset because Reset runs options.Clear, which is host code that can
        // call Retire.
        if (retired) return false;
        Reset();
        if (retired) return false;
        options.Codec = codec;
        options.CreateDecoder = createDecoder;
        // Re-arms the one-time failure notification for the new codec.
        codecFailureNotified = false;
        return true;
    }

    private void Note(KernelDecoderRecoveryReason reason)
    {
        try { options.OnRecovery?.Invoke(reason); } catch { }
    }

    private double? Clock()
    {
        var time = options.Now();
        if (!double.IsFinite(time) || time < lastNow)
        {
            Retire();
            return null;
        }
        return lastNow = time;
    }

    /// <summary>
    /// The gate is checked before the host predicate. A throwing predicate counts as a refusal.
    /// </summary>
    private bool Authorized(KernelFrameIdentity identity)
    {
        if (retired || !options.Gate.Accepts(identity)) return false;
        try { return options.IsAuthorized(identity); }
        catch { return false; }
    }

    private void DiscardLatest()
    {
        // The field is cleared before Close, so anything Close triggers finds no frame held.
        var value = latest;
        latest = null;
        value?.Frame.Close();
    }

    public void Reset()
    {
        var old = generation;
        generation = null;
        waitingForKey = true;
        softSince = null;
        DiscardLatest();
        if (old is not null) DropGeneration(old);
        options.Clear();
    }

    /// <summary>
    /// Unlike Reset, this leaves the canvas alone. ??= keeps the time of the first soft reset in a
    /// run, so repeated soft resets do not restart the SoftRecoveryMs window.
    /// </summary>
    private void SoftReset(double time)
    {
        var old = generation;
        generation = null;
        softSince ??= time;
        waitingForKey = true;
        DiscardLatest();
        if (old is not null) DropGeneration(old);
    }

    /// <summary>
    /// The decoder is closed last, and its exceptions are swallowed.
    /// </summary>
    private void DropGeneration(Generation value)
    {
        if (ReferenceEquals(generation, value)) generation = null;
        value.Ledger.Clear();
        value.Order.Clear();
        value.Bytes = 0;
        value.PreparedFor = null;
        try { value.Decoder?.Close(); } catch { }
    }

    private Generation? CreateGeneration(KernelFrameIdentity? preparedFor)
    {
        var created = new Generation { PreparedFor = preparedFor };
        // Set before the factory runs so that an error callback fired during construction is
        // recognised as belonging to the current generation.
        generation = created;
        IKernelDecoderInstance decoder;
        try
        {
            decoder = options.CreateDecoder(
                frame => Output(created, frame),
                () =>
                {
                    // Errors from a replaced or retired generation are ignored.
                    if (!ReferenceEquals(generation, created) || retired) return;
                    if (Clock() is { } time)
                    {
                        Recover(time, KernelDecoderRecoveryReason.DecoderError);
                        CodecFailure();
                    }
                });
        }
        catch
        {
            if (ReferenceEquals(generation, created) && !retired)
            {
                DropGeneration(created);
                // Only the Submit path recovers here. A failed Prepare just returns false.
                if (preparedFor is null && Clock() is { } time) Recover(time, KernelDecoderRecoveryReason.DecoderError);
                CodecFailure();
            }
            return null;
        }
        // The factory or its callbacks may have reset or retired this decoder, so the new decoder
        // is closed instead of kept.
        if (!ReferenceEquals(generation, created) || retired)
        {
            decoder.Close();
            return null;
        }
        created.Decoder = decoder;
        return created;
    }

    public bool Prepare(KernelFrameIdentity identity)
    {
        // Preparing is allowed only while idle: no generation, no held frame, and waiting for a
        // key unit.
        if (retired || generation is not null || latest is not null || !waitingForKey || Clock() is null) return false;
        if (!options.Gate.Accepts(identity)) return false;
        if (!Authorized(identity))
        {
            Retire();
            return false;
        }
        var prepared = CreateGeneration(identity);
        if (prepared is null || !ReferenceEquals(generation, prepared)) return false;
        // Checked again because the factory ran host code in between.
        if (!Authorized(identity))
        {
            Retire();
            return false;
        }
        return true;
    }

    private void Observe(string stage, double receivedAt, double now)
    {
        // Skipped when now is NaN (PresentLatest passes NaN if Now throws) or when now is earlier
        // than the receive time.
        if (options.Observe is not { } observer || !double.IsFinite(now) || now < receivedAt) return;
        try { observer(stage, now - receivedAt); }
        catch { }
    }

    public void Retire()
    {
        if (retired) return;
        retired = true;
        Reset();
    }

    public bool IsRetired => retired;

    private void RequestKey(double time)
    {
        // At most one outstanding request, spaced at least 500 ms apart. For example, after a
        // request at 1000, a call at 1400 is ignored and one at 1500 proceeds.
        if (retired || requestingKey || time - lastKeyRequest < 500) return;
        lastKeyRequest = time;
        requestingKey = true;
        System.Threading.Tasks.Task request;
        try { request = options.RequestKeyFrame(); }
        catch { requestingKey = false; return; }
        if (request is null || request.IsCompleted) { requestingKey = false; return; }
        // The flag is cleared on the captured synchronization context when there is one, so it
        // changes on the same context as the rest of the state.
        var context = System.Threading.SynchronizationContext.Current;
        request.ContinueWith(_ =>
        {
            if (context is null) requestingKey = false;
            else context.Post(__ => requestingKey = false, null);
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>Identity rejection drops retained output and reports the cleared canvas when something was
    /// still held. Loss and backlog repair softly. Either way a key frame is requested.</summary>
    private void Recover(double time, KernelDecoderRecoveryReason reason)
    {
        Note(reason);
        if (reason == KernelDecoderRecoveryReason.IdentityRejected)
        {
            if (generation is not null || latest is not null)
            {
                Note(KernelDecoderRecoveryReason.CanvasClears);
                Reset();
            }
        }
        else if (generation is not null || latest is not null) SoftReset(time);
        // A key frame is requested even when nothing was held.
        RequestKey(time);
    }

    public bool Submit(string type, byte[] bytes, KernelAccessUnitMeta? meta = null)
    {
        if (retired || Clock() is not { } clockTime) return false;
        var receivedAt = meta?.ReceivedAt is { } value && double.IsFinite(value) && value <= clockTime
            ? value
            : clockTime;
        // Only "key" and "delta" are accepted, with 1 to 4194304 bytes.
        if ((type != "key" && type != "delta") || bytes.Length is < 1 or > 4194304)
        {
            Recover(clockTime, KernelDecoderRecoveryReason.IdentityRejected);
            return false;
        }
        // A null Codec is parsed as the codec's default value.
        if (KernelFrameSource.Parse(bytes, options.Codec.GetValueOrDefault()) is not { } identity ||
            !options.Gate.Accepts(identity))
        {
            Recover(clockTime, KernelDecoderRecoveryReason.IdentityRejected);
            return false;
        }
        if (!Authorized(identity))
        {
            Retire();
            return false;
        }
        var active = generation;
        if (active is not null)
        {
            var oldest = active.Order.Count > 0 ? active.Ledger[active.Order[0]] : null;
            // Backlog means 16 ledger entries, 16 queued in the decoder, more than 8388608
            // buffered bytes, or an oldest pending unit older than 250 ms. For example, an oldest
            // unit received at 1000 with the clock at 1300 is 300 ms old, which triggers recovery.
            if (active.Ledger.Count >= MaxLedger || active.Decoder!.DecodeQueueSize >= MaxLedger
                || active.Bytes + bytes.Length > 8388608
                || oldest is not null && clockTime - oldest.ReceivedAt > 250)
            {
                Recover(clockTime, KernelDecoderRecoveryReason.DecoderBacklog);
                active = null;
            }
        }
        // After a backlog soft reset, this also refuses the delta unit that triggered it.
        if (waitingForKey && type != "key")
        {
            // If delta units keep arriving for more than 2000 ms after a soft reset, the canvas is
            // cleared once.
            if (softSince is { } softTime && clockTime - softTime > SoftRecoveryMs)
            {
                softSince = null;
                Note(KernelDecoderRecoveryReason.CanvasClears);
                options.Clear();
            }
            RequestKey(clockTime);
            return false;
        }
        // A generation prepared for another identity is discarded rather than reused.
        if (active?.PreparedFor is { } prepared && prepared != identity)
        {
            DropGeneration(active);
            active = null;
        }
        if (active is null)
        {
            active = CreateGeneration(null);
            if (active is null) return false;
        }
        // Generation creation runs host code, so retirement, replacement and authorization are
        // checked again.
        if (retired || !ReferenceEquals(generation, active) || !Authorized(identity)) return false;
        // Keeps sequence numbers within 2^53 − 1, the range a double represents exactly.
        if (timestamp >= 9007199254740991L)
        {
            Retire();
            return false;
        }
        var pendingTimestamp = ++timestamp;
        active.Ledger[pendingTimestamp] = new PendingUnit
        {
            Identity = identity,
            ReceivedAt = receivedAt,
            Bytes = bytes.Length,
            Tag = meta?.HasTag == true ? meta.Tag : null
        };
        active.Order.Add(pendingTimestamp);
        active.Bytes += bytes.Length;
        // Once a unit is accepted, the generation no longer belongs to the prepared identity, so
        // later units do not trigger the mismatch drop.
        active.PreparedFor = null;
        waitingForKey = false;
        softSince = null;
        try
        {
            // The bytes are cloned so that the caller reusing its array cannot alter queued data.
            active.Decoder!.Decode(new KernelChunk(type, pendingTimestamp, (byte[])bytes.Clone()));
            Observe("input", receivedAt, clockTime);
            // Decode may run Output synchronously, and that can retire or replace the generation.
            return !retired && ReferenceEquals(generation, active);
        }
        catch
        {
            if (ReferenceEquals(generation, active))
            {
                Recover(clockTime, KernelDecoderRecoveryReason.DecoderError);
                CodecFailure();
            }
            return false;
        }
    }

    private void Output(Generation owner, TFrame frame)
    {
        if (retired || !ReferenceEquals(generation, owner))
        {
            frame.Close();
            return;
        }
        // A frame with no ledger entry is closed and treated as an identity rejection.
        owner.Ledger.Remove(frame.Timestamp, out var pending);
        owner.Order.Remove(frame.Timestamp);
        if (pending is null)
        {
            frame.Close();
            if (Clock() is { } time)
                Recover(time, KernelDecoderRecoveryReason.IdentityRejected);
            return;
        }
        owner.Bytes -= pending.Bytes;
        var now = Clock();
        // A frame is dropped if the clock fails, if it arrives more than 250 ms after its unit was
        // received, or if its identity is no longer authorized.
        if (now is null ||
            now.Value - pending.ReceivedAt > 250 ||
            !Authorized(pending.Identity))
        {
            frame.Close();
            if (now is { } clockTime && clockTime - pending.ReceivedAt > 250)
                Observe("stale", pending.ReceivedAt, clockTime);
            // A gate that accepts but an authorization that refuses leads to retirement. A gate
            // refusal recovers as IdentityRejected. Lateness alone recovers as DecoderBacklog.
            if (now is not null && options.Gate.Accepts(pending.Identity) && !Authorized(pending.Identity))
                Retire();
            else if (now is not null && ReferenceEquals(generation, owner))
            {
                Recover(now.Value, options.Gate.Accepts(pending.Identity)
                    ? KernelDecoderRecoveryReason.DecoderBacklog
                    : KernelDecoderRecoveryReason.IdentityRejected);
            }
            return;
        }
        // Reports an unpresented frame being replaced by a newer one.
        if (latest is not null)
        {
            try { options.OnSuperseded?.Invoke(); }
            catch { }
        }
        DiscardLatest();
        latest = (frame, pending);
        Observe("decoded", pending.ReceivedAt, now.Value);
        try
        {
            if (options.Gate.Deliver(pending.Identity, () => { }))
                options.OnFrameAvailable(pending.Identity);
            if (options.SchedulePresent is { } schedule)
            {
                // Host callbacks above may already have replaced latest, so scheduling happens
                // only if this frame is still held.
                if (latest is { Frame: var candidate } && ReferenceEquals(candidate, frame)) schedule();
            }
            else PresentLatest();
        }
        catch
        {
            // An exception from any host callback here retires the decoder.
            Retire();
        }
    }

    public bool PresentLatest()
    {
        if (latest is not { } value || retired) return false;
        if (Clock() is not { } time) return false;
        // The same 250 ms limit applies at draw time. A late or gate-refused frame is closed
        // without drawing.
        if (!options.Gate.Accepts(value.Pending.Identity) || time - value.Pending.ReceivedAt > 250)
        {
            if (time - value.Pending.ReceivedAt > 250)
                Observe("stale", value.Pending.ReceivedAt, time);
            DiscardLatest();
            return false;
        }
        if (!Authorized(value.Pending.Identity))
        {
            Retire();
            return false;
        }
        var displayed = false;
        options.Gate.WithPresentable(value.Pending.Identity, () =>
        {
            // The check is repeated inside because latest may have changed before the gate runs
            // this callback.
            if (latest is not { } scheduled || !ReferenceEquals(scheduled.Frame, value.Frame) || !Authorized(value.Pending.Identity)) return;
            latest = null;
            try
            {
                options.Present(value.Frame, value.Pending.Identity, value.Pending.Tag);
                displayed = true;
            }
            finally
            {
                // The frame is closed even if Present throws. In that case displayed stays false.
                value.Frame.Close();
            }
        });
        if (displayed && options.Observe is not null)
        {
            var drawnAt = double.NaN;
            try { drawnAt = options.Now(); }
            catch { }
            Observe("drawn", value.Pending.ReceivedAt, drawnAt);
        }
        return displayed;
    }

    /// <summary>
    /// Ledger entry for one submitted unit until its frame is decoded. Bytes is subtracted from the
    /// generation total when the frame comes back.
    /// </summary>
    private sealed class PendingUnit
    {
        public required KernelFrameIdentity Identity;
        public required double ReceivedAt;
        public required int Bytes;
        public object? Tag;
    }

    private sealed class Generation
    {
        public IKernelDecoderInstance? Decoder;
        public readonly Dictionary<long, PendingUnit> Ledger = new();
        /// <summary>
        /// Sequence numbers in submission order. Submit reads Order[0] to find the oldest pending
        /// unit.
        /// </summary>
        public readonly List<long> Order = new();
        public long Bytes;
        public KernelFrameIdentity? PreparedFor;
    }
}
