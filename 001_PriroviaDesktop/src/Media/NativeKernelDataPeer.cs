/*
 * Runs a spawned native media process as a data-only peer. `CreateAsync` spawns the process with
 * callbacks, and `Peer` routes each event it reports. An answer completes the pending offer,
 * candidates are forwarded as JSON, and lane 0 and 1 events drive the two kernel data channels.
 * Lane 3 events go to preview channels, which are opened strictly one after another; events that
 * arrive for a preview not yet registered are held during the open and replayed afterwards.
 * Preview sends share a slot and byte budget through `AcquireSend`/`ReleaseSend`, which use a FIFO
 * queue of waiters. `NativeMediaDetached` holds a process's handles and job and disposes them
 * together.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Media;

public sealed class NativeKernelDataPeer : IKernelDataPeer, IKernelPreviewChannels
{
    /// <summary>
    /// Internal and assignable, so code in the same assembly can change how the process is created.
    /// </summary>
    internal static Func<NativeMediaProcessOptions, Task<NativeMediaProcess>> Spawn = NativeMediaProcess.CreateAsync;
    /// <summary>
    /// At most 12 preview sends may be admitted at once; further sends wait in sendWaiters.
    /// </summary>
    private const int PreviewSendSlots = 12;
    /// <summary>
    /// 256 * 1024 = 262144 bytes of preview payload may be in flight across all preview channels,
    /// except that a single larger payload may be in flight alone.
    /// This limit applies together with the 12-send slot limit.
    /// </summary>
    private const int PreviewSendBytes = 256 * 1024;
    /// <summary>
    /// Channel, message and buffered-low events carrying this lane go to preview channels instead
    /// of lanes 0 and 1.
    /// </summary>
    private const int PreviewLane = 3;
    private readonly KernelDataPeerEvents events;
    /// <summary>
    /// Channel id bound to each of lanes 0 and 1; 0 means unbound. The first channel event on a
    /// lane binds it, and any other id afterwards is a protocol error.
    /// </summary>
    private readonly long[] channels = new long[2];
    private readonly bool[] open = new bool[2];
    /// <summary>
    /// Last buffered amount reported by the process for each lane after a Send completes.
    /// </summary>
    private readonly long[] buffered = new long[2];
    private readonly Dictionary<long, PreviewChannel> previews = new();
    /// <summary>
    /// Events for unregistered preview ids above highestPreview that arrive while an open is
    /// awaiting its id, capped at 64.
    /// </summary>
    private readonly List<NativePeerEvent> earlyPreview = new();
    private NativeMediaProcess? process;
    private TaskCompletionSource<string>? offer;
    /// <summary>
    /// Tail of the chain that serializes OpenPreviewAsync calls; it never faults.
    /// </summary>
    private Task openTail = Task.CompletedTask;
    private bool closed, failed, opening;
    /// <summary>
    /// Highest preview id handed out; a newly opened id must exceed it.
    /// </summary>
    private long highestPreview;
    private int sendSlots;
    private long sendBytes;
    private readonly Queue<TaskCompletionSource> sendWaiters = new();

    private NativeKernelDataPeer(KernelDataPeerEvents events)
    {
        this.events = events;
    }

    public static async Task<IKernelDataPeer> CreateAsync(KernelDataPrepared prepared,
        Func<NativeMediaAuthority> authority, KernelDataPeerEvents events)
    {
        var peer = new NativeKernelDataPeer(events);
        // Every frame callback fails the peer, and so does the process closing.
        peer.process = await Spawn(new NativeMediaProcessOptions
        {
            Executable = prepared.Executable,
            Binding = prepared.MediaBinding,
            BypassVpn = false,
            DataOnly = true,
            Preview = prepared.PreviewStreams,
            IceServers = prepared.Prepared.IceServers,
            Authority = authority,
            OnPeer = peer.Peer,
            OnFrame = _ => peer.Fail(),
            OnClosed = peer.Fail
        });
        // Callbacks can run before Spawn's task completes, so a failure during start-up closes the
        // process and throws instead of returning a dead peer.
        if (peer.failed)
        {
            peer.process.Close();
            throw new NativeMediaException("desktop-native-media-closed");
        }
        return peer;
    }

    /// <summary>
    /// Idempotent. Rejects a pending offer, ends every preview and releases send waiters.
    /// events.Failed runs only if Close has not been called, and its exceptions are swallowed.
    /// </summary>
    private void Fail()
    {
        if (failed)
        {
            return;
        }
        failed = true;
        offer?.TrySetException(new NativeMediaException("desktop-native-media-closed"));
        EndPreviews();
        if (!closed) try { events.Failed(); } catch { }
    }

    private void EndPreviews()
    {
        // Copy before clearing, because End(true) calls handlers that may close channels and
        // remove them from previews while it is being iterated.
        var items = previews.Values.ToArray();
        previews.Clear();
        earlyPreview.Clear();
        // Each woken waiter loops in AcquireSend, sees closed or failed already set, and throws.
        while (sendWaiters.TryDequeue(out var waiter))
        {
            waiter.TrySetResult();
        }
        foreach (var channel in items)
        {
            channel.End(true);
        }
    }

    private void PreviewEvent(NativePeerEvent value)
    {
        // Preview channel ids start at 1.
        if (value.Channel < 1)
        {
            throw NativeMediaException.InvalidError();
        }
        if (!previews.TryGetValue(value.Channel, out var channel))
        {
            // Unknown ids are kept only while an open is in progress and only above the last
            // issued id. For example, with highestPreview 4, an event for 5 is stored and an event
            // for 3 is dropped.
            if (opening && value.Channel > highestPreview && earlyPreview.Count < 64)
            {
                earlyPreview.Add(value);
            }
            return;
        }
        channel.Deliver(value);
    }

    private void Peer(NativePeerEvent value)
    {
        // Once the peer is closed or failed, later process events are ignored.
        if (closed || failed) return;
        try
        {
            switch (value.Kind)
            {
                // This guarded case must precede the unguarded cases of the same kinds, or lane 3
                // events would reach the lane 0/1 handling.
                case NativeRuntime.EventChannel or NativeRuntime.EventMessage or NativeRuntime.EventChannelBufferedLow
                    when value.Lane == PreviewLane:
                    PreviewEvent(value); return;
                case NativeRuntime.EventAnswer:
                    // An answer with no outstanding offer, or a second answer, is thrown here; the
                    // catch then closes the process and fails the peer.
                    if (offer is null || offer.Task.IsCompleted) throw NativeMediaException.InvalidError();
                    // The strict decoder throws on invalid UTF-8, which also ends in the catch
                    // below.
                    offer.TrySetResult(new UTF8Encoding(false, true).GetString(value.Payload));
                    return;
                case NativeRuntime.EventCandidate:
                    events.IceCandidate(new JsonObject
                    {
                        ["candidate"] = new UTF8Encoding(false, true).GetString(value.Payload),
                        ["sdpMid"] = string.IsNullOrEmpty(value.Mid) ? null : value.Mid,
                        ["sdpMLineIndex"] = value.MLine,
                        ["usernameFragment"] = value.UsernameFragment
                    });
                    return;
                case NativeRuntime.EventChannel:
                    {
                        // Only lanes 0 and 1 are valid here; lane 3 was handled above.
                        if (value.Lane is < 0 or > 1 || value.Channel < 1)
                            throw NativeMediaException.InvalidError();
                        var lane = value.Lane;
                        if (channels[lane] == 0)
                        {
                            channels[lane] = value.Channel;
                        }
                        else if (channels[lane] != value.Channel)
                        {
                            throw NativeMediaException.InvalidError();
                        }
                        // Opened is reported once per open transition, while Closed is reported on
                        // every closed event.
                        if (value.State == NativeRuntime.ChannelOpen && !open[lane])
                        {
                            open[lane] = true;
                            events.ChannelOpened(lane);
                        }
                        else if (value.State == NativeRuntime.ChannelClosed)
                        {
                            open[lane] = false;
                            events.ChannelClosed(lane);
                        }
                    }
                    return;
                case NativeRuntime.EventMessage:
                    // A message must come on the lane's bound channel and be text.
                    if (value.Lane is < 0 or > 1 || value.Channel != channels[value.Lane] || value.Binary)
                    {
                        throw NativeMediaException.InvalidError();
                    }
                    // Unlike the answer and candidate payloads, messages are decoded leniently.
                    events.Message(value.Lane, Utf8.Lenient.GetString(value.Payload));
                    return;
                case NativeRuntime.EventChannelBufferedLow:
                    // Buffered-low notices are only expected on the preview lane.
                    throw NativeMediaException.InvalidError();
                case NativeRuntime.EventFailed:
                    Fail();
                    return;
            }
        }
        catch
        {
            // Any exception, from validation or from an event handler, closes the process and
            // fails the peer.
            process?.Close();
            Fail();
        }
    }

    /// <summary>
    /// Throws once the peer is closed or failed, or once the process is missing or closed;
    /// otherwise it returns the process.
    /// </summary>
    private NativeMediaProcess Process =>
        closed || failed || process is not { Closed: false }
            ? throw new NativeMediaException("desktop-native-media-closed")
            : process;

    public async Task<string> CreateOfferAsync()
    {
        // The completion source is stored before the request so the answer event can find it.
        // Asynchronous continuations keep Peer from running the caller's code inline.
        var waiting = offer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await Process.OfferAsync();
        return await waiting.Task;
    }

    public Task SetAnswerAsync(string sdp) => Process.AnswerAsync(sdp);

    /// <summary>
    /// A null candidate is a no-op. The candidate string is required, and sdpMLineIndex is
    /// converted to int when present.
    /// </summary>
    public Task AddIceCandidateAsync(JsonObject? candidate) =>
        candidate is null
            ? Task.CompletedTask
            : Process.CandidateAsync(
                JsJson.Str(candidate["candidate"]) ?? throw NativeMediaException.InvalidError(),
                JsJson.Str(candidate["sdpMid"]),
                JsJson.Num(candidate["sdpMLineIndex"]) is { } index ? (int)index : null,
                JsJson.Str(candidate["usernameFragment"]));

    public bool ChannelOpen(int lane) => !closed && !failed && lane is >= 0 and <= 1 && open[lane];

    /// <summary>
    /// Returns the last stored value even after close; lanes outside 0–1 give 0.
    /// </summary>
    public long BufferedAmount(int lane) => lane is >= 0 and <= 1 ? buffered[lane] : 0;

    public void Send(int lane, string text)
    {
        if (!ChannelOpen(lane))
        {
            throw new InvalidOperationException("kernel-data-channel-closed");
        }
        // Sent as UTF-8 text on the lane's bound channel id.
        var request = Process.SendAsync(lane, channels[lane], Encoding.UTF8.GetBytes(text), false);
        // A fault that is already present is rethrown to the caller; a later fault fails the peer.
        if (request.IsFaulted)
        {
            throw request.Exception!.InnerException!;
        }
        _ = StoreBufferedAsync(request);

        async Task StoreBufferedAsync(Task<long> task)
        {
            try { buffered[lane] = await task; }
            catch { Fail(); }
        }
    }

    /// <summary>
    /// Idempotent. Because closed is set first, a later Fail skips events.Failed.
    /// </summary>
    public void Close()
    {
        if (closed)
        {
            return;
        }
        closed = true;
        open[0] = open[1] = false;
        offer?.TrySetException(new NativeMediaException("desktop-native-media-closed"));
        EndPreviews();
        process?.Close();
    }

    public Task<IKernelPreviewChannel> OpenPreviewAsync(IKernelPreviewChannelEvents channelEvents)
    {
        // Each open waits for the previous one, ignoring its outcome, so only one open runs at a
        // time; the single opening flag and earlyPreview depend on this.
        var previous = openTail;
        var next = OpenAsync();
        openTail = next.ContinueWith(_ => { }, TaskScheduler.Default);
        return next;

        async Task<IKernelPreviewChannel> OpenAsync()
        {
            try { await previous; } catch { }
            // Throws before opening is set if the peer is already closed or failed.
            var owner = Process;
            opening = true;
            Task<long?> opened;
            try { opened = owner.OpenPreviewAsync(); }
            catch { opening = false; earlyPreview.Clear(); Fail(); throw new NativeMediaException("desktop-native-media-closed"); }
            long? id;
            try { id = await opened; }
            catch
            {
                opening = false; earlyPreview.Clear(); Fail();
                throw new NativeMediaException("desktop-native-media-closed");
            }
            opening = false;
            var pending = earlyPreview.ToArray();
            earlyPreview.Clear();
            // A null id, or a close or failure during the await, gives the caller null.
            if (id is null || closed || failed)
            {
                return null!;
            }
            var channelId = id.Value;
            // Ids must strictly increase. A repeated or lower id is a protocol error that closes
            // the process.
            if (channelId <= highestPreview || previews.ContainsKey(channelId))
            {
                owner.Close();
                Fail();
                throw NativeMediaException.InvalidError();
            }
            highestPreview = channelId;
            var channel = new PreviewChannel(this, channelId, channelEvents);
            previews[channelId] = channel;
            // Only buffered events for this id are replayed; the rest are discarded.
            foreach (var item in pending.Where(item => item.Channel == channelId))
            {
                channel.Deliver(item);
            }
            return channel;
        }
    }

    /// <summary>
    /// Waits while 12 sends are admitted or the byte budget would be exceeded. A send is always
    /// admitted when no bytes are in flight. For example, with 200000 bytes in flight, a
    /// 100000-byte send waits, since 300000 &gt; 262144; at 0 bytes, even 400000 is admitted.
    /// </summary>
    private async Task AcquireSend(int bytes)
    {
        while (sendSlots >= PreviewSendSlots || (sendBytes > 0 && sendBytes + bytes > PreviewSendBytes))
        {
            if (closed || failed)
            {
                throw new NativeMediaException("desktop-native-media-closed");
            }
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sendWaiters.Enqueue(waiter);
            await waiter.Task;
        }
        if (closed || failed)
        {
            throw new NativeMediaException("desktop-native-media-closed");
        }
        sendSlots++;
        sendBytes += bytes;
    }

    /// <summary>
    /// Wakes only the oldest waiter, which re-checks the limits and may wait again.
    /// </summary>
    private void ReleaseSend(int bytes)
    {
        sendSlots--;
        sendBytes -= bytes;
        if (sendWaiters.TryDequeue(out var waiter))
        {
            waiter.TrySetResult();
        }
    }

    /// <summary>
    /// One preview channel, registered in owner.previews and fed events by the owner. The ended
    /// flag makes End and Close act only once.
    /// </summary>
    private sealed class PreviewChannel : IKernelPreviewChannel
    {
        private readonly NativeKernelDataPeer owner;
        private readonly IKernelPreviewChannelEvents events;
        private bool ended, opened;
        public PreviewChannel(NativeKernelDataPeer owner, long id, IKernelPreviewChannelEvents events)
        {
            this.owner = owner;
            Id = id;
            this.events = events;
        }
        public long Id { get; }
        public void Deliver(NativePeerEvent value)
        {
            if (ended)
            {
                return;
            }
            try
            {
                switch (value.Kind)
                {
                    case NativeRuntime.EventChannel:
                        if (value.State == NativeRuntime.ChannelOpen)
                        {
                            if (!opened)
                            {
                                opened = true;
                                events.Opened();
                            }
                        }
                        else if (value.State == NativeRuntime.ChannelClosed)
                        {
                            // A remote close unregisters the channel and notifies Closed.
                            owner.previews.Remove(Id);
                            End(true);
                        }
                        break;
                    case NativeRuntime.EventMessage:
                        events.Message(value.Payload, value.Binary);
                        break;
                    case NativeRuntime.EventChannelBufferedLow:
                        events.BufferedLow();
                        break;
                }
            }
            catch { Close(); }
        }
        /// <summary>
        /// notify decides whether events.Closed runs; its exceptions are swallowed.
        /// </summary>
        public void End(bool notify)
        {
            if (ended) return;
            ended = true;
            if (notify) try { events.Closed(); } catch { }
        }
        /// <summary>
        /// Returns (false, 0) if the channel has ended; otherwise it returns the process's result.
        /// </summary>
        public async Task<(bool, long)> SendAsync(byte[] bytes, bool binary)
        {
            if (ended)
            {
                return (false, 0);
            }
            await owner.AcquireSend(bytes.Length);
            try
            {
                // Checked again because the channel may end while waiting for a send slot.
                if (ended)
                {
                    return (false, 0);
                }
                return await owner.Process.SendPreviewAsync(Id, bytes, binary);
            }
            catch (Exception error) when (error is not NativeMediaException { Message: "desktop-native-media-closed" })
            {
                // Errors other than the peer-closed error fail the whole peer.
                owner.Fail();
                throw new NativeMediaException("desktop-native-media-closed");
            }
            finally
            {
                // The budget is released in every outcome, including the early return.
                owner.ReleaseSend(bytes.Length);
            }
        }
        /// <summary>
        /// Local close: the process is asked to close the preview only while the peer is still
        /// live, and any fault from that request is discarded.
        /// </summary>
        public void Close()
        {
            if (ended) return;
            End(false);
            owner.previews.Remove(Id);
            var process = owner.process;
            if (process is not null && !process.Closed && !owner.closed && !owner.failed)
            {
                _ = ObserveFaults(process.ClosePreviewAsync(Id));
            }
        }

        internal static async Task ObserveFaults(Task task)
        {
            try { await task; } catch { }
        }
    }
}

/// <summary>
/// Holds a process handle, its id, its standard input and output handles, and a job. Dispose
/// releases the job first, then the input and output handles, then the process handle.
/// </summary>
public sealed class NativeMediaDetached : IDisposable
{
    public NativeMediaDetached(Microsoft.Win32.SafeHandles.SafeProcessHandle process, int processId,
        Microsoft.Win32.SafeHandles.SafeFileHandle stdin, Microsoft.Win32.SafeHandles.SafeFileHandle stdout,
        Prirovia.Desktop.Processes.KillOnCloseJob job)
    {
        Process = process;
        ProcessId = processId;
        Stdin = stdin;
        Stdout = stdout;
        Job = job;
    }
    public Microsoft.Win32.SafeHandles.SafeProcessHandle Process { get; }
    public int ProcessId { get; }
    public Microsoft.Win32.SafeHandles.SafeFileHandle Stdin { get; }
    public Microsoft.Win32.SafeHandles.SafeFileHandle Stdout { get; }
    public Prirovia.Desktop.Processes.KillOnCloseJob Job { get; }
    public void Dispose()
    {
        Job.Dispose();
        Stdin.Dispose();
        Stdout.Dispose();
        Process.Dispose();
    }
}
