namespace Prirovia.Desktop.PortMapping;

/// <summary>
/// Opens preview streams to ports on the host over the current preview data session. Each stream
/// is one preview channel: the open request and its reply travel as text, the port's bytes as
/// binary messages, and a closing error as text. Every stream end is reported once, with its
/// error code (null for a plain close) and whether the host had accepted it.
/// </summary>
public sealed class PortMappingTunnel(Action<int, string?, bool> ended) : IPortMappingTunnel, IDisposable
{
    private readonly Lock gate = new();
    private readonly HashSet<Stream> streams = [];
    private Prirovia.Desktop.Ui.Contracts.IKernelDataSession? session;
    private bool disposed;

    /// <summary>Streams of a previous session end with it.</summary>
    public void Attach(Prirovia.Desktop.Ui.Contracts.IKernelDataSession? next)
    {
        Stream[] gone;
        using (gate.EnterScope())
        {
            // Streams already on the next session survive, so re-attaching the same session closes
            // nothing.
            gone = [.. streams.Where(stream => !ReferenceEquals(stream.Session, next))];
            session = next;
        }
        // These are closed after leaving the lock, so channel closes and end callbacks run without
        // holding it.
        foreach (var stream in gone) stream.Close(PortMappingContract.SessionGone);
    }

    public async Task<IPortMappingStream> OpenAsync(int remotePort, CancellationToken token = default)
    {
        Stream stream;
        using (gate.EnterScope())
        {
            if (disposed || session is not { } current) throw new IOException(PortMappingContract.SessionGone);
            // The limit counts streams still opening, since they are added before their channel
            // exists.
            if (streams.Count >= Prirovia.Desktop.Kernel.KernelPreviewLimits.MaxStreams) throw new IOException(PortMappingContract.TooManyStreams);
            stream = new Stream(this, remotePort, current);
            // It is registered before the channel opens so that Attach or Dispose can close it in
            // the meantime.
            streams.Add(stream);
        }
        Prirovia.Desktop.Kernel.IKernelPreviewChannel? channel = null;
        try { channel = await stream.Session.OpenPreviewChannelAsync(stream); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        // A failed open closes the stream, which completes Reply with false, so the wait below
        // returns at once.
        if (channel is null) stream.Close(PortMappingContract.ChannelFailed);
        else stream.Attach(channel);
        bool accepted;
        // Only an accepting open reply sets true. Any close sets false.
        try { accepted = await stream.Reply.Task.WaitAsync(TimeSpan.FromMilliseconds(PortMappingContract.OpenTimeoutMs), token); }
        catch (TimeoutException) { stream.Close(PortMappingContract.OpenTimeout); throw new IOException(PortMappingContract.OpenTimeout); }
        catch (OperationCanceledException) { stream.Close(); throw; }
        // This is the close's code, or "" when it closed with none.
        if (!accepted) throw new IOException(stream.EndCode);
        return stream;
    }

    public void Dispose()
    {
        Stream[] all;
        using (gate.EnterScope())
        {
            disposed = true;
            session = null;
            all = [.. streams];
        }
        foreach (var stream in all) stream.Close(PortMappingContract.SessionGone);
    }

    private void Ended(Stream stream, string? code, bool accepted)
    {
        using (gate.EnterScope()) streams.Remove(stream);
        ended(stream.Port, code, accepted);
    }

    private sealed class Stream(PortMappingTunnel owner, int port, Prirovia.Desktop.Ui.Contracts.IKernelDataSession session)
        : IPortMappingStream, Prirovia.Desktop.Kernel.IKernelPreviewChannelEvents
    {
        private readonly Lock gate = new();
        private readonly System.Threading.Channels.Channel<byte[]> received = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        private Prirovia.Desktop.Kernel.IKernelPreviewChannel? channel;
        /// <summary>
        /// It starts completed so that nothing waits before the first time high water is passed.
        /// </summary>
        private TaskCompletionSource drained = CompletedDrain();
        private bool accepted;
        private string? endCode;
        private bool ended, pendingOpen;

        public int Port => port;
        public Prirovia.Desktop.Ui.Contracts.IKernelDataSession Session => session;
        public TaskCompletionSource<bool> Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string EndCode => endCode ?? "";

        public void Attach(Prirovia.Desktop.Kernel.IKernelPreviewChannel opened)
        {
            bool late, open;
            // The channel can arrive after Close or after Opened; both cases are read under one
            // lock.
            using (gate.EnterScope()) { late = ended; channel = opened; open = pendingOpen; }
            if (late) opened.Close();
            else if (open) _ = Send(opened, PortMappingContract.OpenMessage(port), false);
        }

        /// <summary>An open that comes before the channel is attached is sent once it is.</summary>
        public void Opened()
        {
            Prirovia.Desktop.Kernel.IKernelPreviewChannel? current;
            // If Opened comes first, pendingOpen makes Attach send the open message later.
            using (gate.EnterScope()) { current = channel; pendingOpen = current is null; }
            if (current is null) return;
            _ = Send(current, PortMappingContract.OpenMessage(port), false);
        }

        public void Message(byte[] bytes, bool binary)
        {
            // The first message must be a text open reply that accepts. Anything else ends the
            // stream with its code, or with Protocol.
            if (!accepted)
            {
                PreviewOpenReply? reply = null;
                try { if (!binary) reply = PortMappingContract.OpenReply(bytes); }
                catch (FormatException) { }
                if (reply is not { Accepted: true })
                {
                    Close(reply?.Code ?? PortMappingContract.Protocol);
                    return;
                }
                accepted = true;
                Reply.TrySetResult(true);
                return;
            }
            if (binary)
            {
                // The channel is unbounded, so writes only fail after Close, when late bytes are
                // dropped.
                received.Writer.TryWrite(bytes);
                return;
            }
            string code;
            // Text after acceptance is always a closing error from the host.
            try { code = PortMappingContract.StreamError(bytes); }
            catch (FormatException) { code = PortMappingContract.Protocol; }
            Close(code);
        }

        public void BufferedLow() => drained.TrySetResult();

        /// <summary>
        /// A close before acceptance counts as a failed channel. After acceptance it is a plain
        /// close.
        /// </summary>
        public void Closed() => Close(accepted ? null : PortMappingContract.ChannelFailed);

        public async Task<bool> WriteAsync(ReadOnlyMemory<byte> bytes)
        {
            // Each send carries at most MaxChunk bytes, and the loop stops as soon as the stream
            // ends.
            for (var offset = 0; offset < bytes.Length; offset += Prirovia.Desktop.Kernel.KernelPreviewLimits.MaxChunk)
            {
                var current = channel;
                if (ended || current is null) return false;
                var chunk = bytes.Slice(offset, Math.Min(Prirovia.Desktop.Kernel.KernelPreviewLimits.MaxChunk, bytes.Length - offset));
                if (!await Send(current, chunk.ToArray(), true)) return false;
            }
            return !ended;
        }

        /// <summary>Sends one message, then waits for the channel to drain once it is past high water.</summary>
        private async Task<bool> Send(Prirovia.Desktop.Kernel.IKernelPreviewChannel current, byte[] bytes, bool binary)
        {
            (bool sent, long buffered) = await current.SendAsync(bytes, binary);
            if (!sent)
            {
                Close(PortMappingContract.ChannelFailed);
                return false;
            }
            if (buffered > Prirovia.Desktop.Kernel.KernelPreviewLimits.HighWater)
            {
                // A new drain is armed for BufferedLow to complete. Close also completes it, so a
                // blocked writer wakes.
                var wait = drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
                if (!ended) await wait.Task;
            }
            return !ended;
        }

        /// <summary>The next binary message from the host; empty once the stream has ended.</summary>
        public async ValueTask<byte[]> ReadAsync(CancellationToken token = default)
        {
            // After Close, messages already queued are still returned before the empty end marker.
            try { return await received.Reader.ReadAsync(token); }
            catch (System.Threading.Channels.ChannelClosedException) { return []; }
        }

        public void Close(string? code = null)
        {
            Prirovia.Desktop.Kernel.IKernelPreviewChannel? open;
            using (gate.EnterScope())
            {
                // Only the first Close acts, so the end code and owner callback happen once.
                if (ended) return;
                ended = true;
                endCode = code;
                open = channel;
            }
            received.Writer.TryComplete();
            drained.TrySetResult();
            Reply.TrySetResult(false);
            // The channel is closed outside the lock.
            open?.Close();
            owner.Ended(this, code, accepted);
        }

        private static TaskCompletionSource CompletedDrain()
        {
            var done = new TaskCompletionSource();
            done.SetResult();
            return done;
        }
    }
}
