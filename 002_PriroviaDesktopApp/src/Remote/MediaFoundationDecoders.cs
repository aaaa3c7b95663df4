/*
 * Wraps native media handles in managed objects that check capability, decode video and draw it
 * into a window. The delegate from Factory creates a decoder Instance and hands its handle to an
 * optional VideoSurfacePresenter. Instance.Decode pushes one chunk, drains every ready frame into
 * a DecodedPicture and delivers them on the synchronization context captured when the instance was
 * built. Every class treats a zero handle as closed, and Close or Dispose zeroes the field before
 * destroying the native object, so later calls throw or do nothing.
 */
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.App.Remote;

public sealed class MediaFoundationCapabilities : IDecoderCapabilities
{
    /// <summary>
    /// Runs the native query on the thread pool and asks about 1920x1080 when coded dimensions are
    /// missing; any codec that isn't H265 is queried as H264, and a nonzero status throws instead
    /// of returning false.
    /// </summary>
    public Task<bool> IsConfigSupportedAsync(DecoderConfig config) => Task.Run(() =>
    {
        var codec = KernelNativeAnswer.Bitstream(config.Codec) == KernelFrameCodec.H265 ? NativeMedia.CodecH265 : NativeMedia.CodecH264;
        var width = (uint)(config.CodedWidth ?? 1920);
        var height = (uint)(config.CodedHeight ?? 1080);
        var status = NativeMedia.DecoderSupported(codec, width, height, out var supported);
        if (status != 0) throw new InvalidOperationException($"media-capability-query-failed:{status:x8}");
        return supported != 0;
    });
}

public sealed class DecodedPicture : IKernelPicture, IKernelDecodedFrame
{
    IntPtr frame;
    internal DecodedPicture(IntPtr frame, NativeMedia.FrameInfo info, long timestamp)
    {
        this.frame = frame;
        Timestamp = timestamp; DisplayWidth = (int)info.Width; DisplayHeight = (int)info.Height; Gpu = info.Gpu != 0;
    }
    public long Timestamp { get; }
    public int DisplayWidth { get; }
    public int DisplayHeight { get; }
    public bool Gpu { get; }
    internal IntPtr Handle => frame;
    public bool IsClosed => frame == 0;
    /// <summary>
    /// Interlocked.Exchange lets exactly one caller see the nonzero handle, so FrameRelease runs
    /// once even if Close is called twice or concurrently.
    /// </summary>
    public void Close() { var handle = Interlocked.Exchange(ref frame, 0); if (handle != 0) NativeMedia.FrameRelease(handle); }
}

public static class MediaFoundationDecoders
{
    /// <summary>
    /// The codec string is resolved once here, and each call of the returned delegate creates a
    /// separate native decoder that is then handed to the presenter.
    /// </summary>
    public static Func<Action<DecodedPicture>, Action, IKernelDecoderInstance> Factory(
        string codec,
        bool preferHardware = true,
        VideoSurfacePresenter? presenter = null)
    {
        var bitstream = KernelNativeAnswer.Bitstream(codec);
        return (output, error) =>
        {
            var instance = new Instance(bitstream == KernelFrameCodec.H265 ? NativeMedia.CodecH265 : NativeMedia.CodecH264, preferHardware ? NativeMedia.DecoderPreferHardware : 0, output, error);
            presenter?.PrepareFor(instance.Handle);
            return instance;
        };
    }
    sealed class Instance : IKernelDecoderInstance
    {
        readonly Action<DecodedPicture> output;
        readonly Action error;
        /// <summary>
        /// Captured at construction, so the thread that builds the instance decides where output
        /// and error run.
        /// </summary>
        readonly SynchronizationContext? context = SynchronizationContext.Current;
        /// <summary>
        /// queued counts pictures taken from the native decoder but not yet delivered; backlogged
        /// is set when decoding reports DecoderBacklog and is never cleared here.
        /// </summary>
        IntPtr decoder; int queued; bool backlogged;
        internal const int BacklogQueueSize = 1_048_576;
        public Instance(int codec, int flags, Action<DecodedPicture> output, Action error)
        {
            this.output = output; this.error = error;
            decoder = NativeMedia.DecoderCreate(codec, flags, out var result);
            if (decoder == 0) throw new InvalidOperationException($"media-decoder-configure-failed:{result:x8}");
        }
        public IntPtr Handle => decoder;
        public bool Hardware => decoder != 0 && NativeMedia.DecoderHardware(decoder) != 0;
        /// <summary>
        /// Once backlogged, the size is pinned at BacklogQueueSize; otherwise it is the native
        /// queue plus undelivered pictures, for example 2 native plus 3 queued gives 5.
        /// </summary>
        public int DecodeQueueSize => decoder == 0 ? 0 : backlogged ? BacklogQueueSize : NativeMedia.DecoderQueueSize(decoder) + queued;
        public void Decode(KernelChunk chunk)
        {
            if (decoder == 0) throw new InvalidOperationException("media-decoder-closed");
            int status;
            // The chunk bytes are pinned only for the native call, and a chunk of type "key" sets
            // the key flag.
            unsafe { fixed (byte* pointer = chunk.Data) status = NativeMedia.DecoderDecode(decoder, pointer, (uint)chunk.Data.Length, chunk.Type is "key" ? 1 : 0, chunk.Timestamp); }
            var frames = new List<DecodedPicture>();
            // Frames are drained only after a successful decode, and each picture takes its
            // timestamp from the native frame info, not from the chunk.
            while (status == 0 && NativeMedia.DecoderTakeOutput(decoder, out var frame) == 1)
            {
                NativeMedia.FrameInfoOf(frame, out var info);
                frames.Add(new DecodedPicture(frame, info, info.Timestamp));
            }
            Interlocked.Add(ref queued, frames.Count);
            // A backlog status counts as success, so no error callback fires, but the sticky flag
            // inflates DecodeQueueSize from then on.
            if (status == NativeMedia.DecoderBacklog) { backlogged = true; status = 0; }
            var failed = status != 0;
            // decoder is read at delivery time, so if Close ran before a posted delivery, the
            // pictures are released instead of being passed to output, and error is suppressed.
            void Deliver()
            {
                foreach (var picture in frames)
                {
                    Interlocked.Decrement(ref queued);
                    if (decoder == 0) picture.Close();
                    else output(picture);
                }
                if (failed && decoder != 0) error();
            }
            // Delivers inline when no context was captured or the caller is already on it;
            // otherwise the callbacks run later, after Decode has returned.
            if (context is null || SynchronizationContext.Current == context) Deliver();
            else context.Post(_ => Deliver(), null);
        }
        public void Close()
        {
            // Zeroing the field before destroying makes later Decode calls throw and makes pending
            // deliveries release their pictures.
            var handle = decoder;
            decoder = 0;
            if (handle != 0) NativeMedia.DecoderDestroy(handle);
        }
    }
}

public sealed class VideoSurfacePresenter : IDisposable
{
    IntPtr presenter;
    public VideoSurfacePresenter(IntPtr hwnd, bool forceCpu = false)
    {
        presenter = NativeMedia.PresenterCreate(hwnd, forceCpu ? NativeMedia.PresenterForceCpu : 0, out var result);
        if (presenter == 0) throw new InvalidOperationException($"media-presenter-failed:{result:x8}");
    }
    public void Present(DecodedPicture picture)
    {
        // A closed picture throws instead of being skipped, so callers must not present a picture
        // after closing it.
        if (presenter == 0 || picture.IsClosed) throw new InvalidOperationException("media-presenter-closed");
        var result = NativeMedia.PresenterPresent(presenter, picture.Handle);
        if (result != 0) throw new InvalidOperationException($"media-present-failed:{result:x8}");
    }
    public void Clear() { if (presenter != 0) NativeMedia.PresenterClear(presenter); }
    public void SetFrameRate(int fps)
    {
        // A non-positive fps is ignored, and a native library without this export is tolerated
        // silently.
        if (presenter == 0 || fps <= 0) return;
        try { NativeMedia.PresenterSetFrameRate(presenter, fps); }
        catch (EntryPointNotFoundException) { }
    }
    internal void PrepareFor(IntPtr decoder) { if (presenter != 0 && decoder != 0) NativeMedia.PresenterPrepare(presenter, decoder); }
    public NativeMedia.PresenterStats Stats
        => presenter == 0 ? default : (NativeMedia.PresenterStatsOf(presenter, out var stats), stats).stats;
    public void Dispose()
    {
        // After disposal, Clear and SetFrameRate do nothing, Stats returns default and Present
        // throws.
        var handle = presenter;
        presenter = 0;
        if (handle != 0) NativeMedia.PresenterDestroy(handle);
    }
}
