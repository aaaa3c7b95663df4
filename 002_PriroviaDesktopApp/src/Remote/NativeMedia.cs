/*
 * Declares the source-generated bindings to the native media library, with constants and
 * sequential structs that mirror its layout, and builds the desktop sound dependencies on top of
 * them. Native functions report success with a zero int status. Create functions return a zero
 * handle on failure and put the status in an out value, which callers include in the exception
 * text as hex. WindowsDesktopSound supplies an Opus decoder that turns packets into left and right
 * float channels, an output that schedules those channels at given times and an interval timer.
 * The decoder posts its result to the context captured when it was built.
 */
using System.Runtime.InteropServices;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.App.Remote;

public static partial class NativeMedia
{
    /// <summary>
    /// Every import resolves against this one library name, so a missing library surfaces as
    /// DllNotFoundException on the first call.
    /// </summary>
    const string Library = "prirovia_desktop_media.dll";
    /// <summary>
    /// Codec ids are passed as the codec argument of DecoderSupported and DecoderCreate.
    /// </summary>
    public const int CodecH264 = 1;
    public const int CodecH265 = 2;
    public const int DecoderPreferHardware = 1;
    /// <summary>
    /// A status DecoderDecode can return that Instance.Decode treats as non-failing while setting
    /// its sticky backlog flag.
    /// </summary>
    public const int DecoderBacklog = unchecked((int)0x8000000A);
    public const int PresenterForceCpu = 1;
    /// <summary>
    /// Sequential layout keeps field order and sizes matching the native struct filled through out
    /// parameters, and reordering or retyping any field would corrupt what is read back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfo
    {
        public uint Width;
        public uint Height;
        public uint CodedWidth;
        public uint CodedHeight;
        /// <summary>
        /// A nonzero value becomes DecodedPicture.Gpu, and Timestamp becomes the picture's
        /// timestamp.
        /// </summary>
        public int Gpu;
        public long Timestamp;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct PresenterStats
    {
        public ulong Presented;
        public ulong GpuPresented;
        public ulong CpuPresented;
        public ulong GdiPresented;
        public ulong Cleared;
        public ulong Failures;
        public int LastResult;
        public uint Width;
        public uint Height;
    }
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioStats
    {
        public ulong WrittenFrames;
        public ulong Scheduled;
        public ulong Dropped;
        public ulong PlayedFrames;
        public int Failed;
        public uint DeviceFrames;
    }
    [LibraryImport(Library, EntryPoint = "prirovia_opus_decoder_supported")] public static partial int OpusDecoderSupported(out int supported);
    [LibraryImport(Library, EntryPoint = "prirovia_opus_decoder_create")] public static partial IntPtr OpusDecoderCreate(out int result);
    /// <summary>
    /// left and right are caller-owned buffers that each hold capacity floats, and frames reports
    /// how many per channel were written.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "prirovia_opus_decoder_decode")] public static unsafe partial int OpusDecoderDecode(IntPtr decoder, byte* data, uint size, long timestampUs, float* left, float* right, uint capacity, out uint frames);
    [LibraryImport(Library, EntryPoint = "prirovia_opus_decoder_destroy")] public static partial void OpusDecoderDestroy(IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_create")] public static partial IntPtr AudioOutputCreate(out int result);
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_now")] public static partial int AudioOutputNow(IntPtr output, out double seconds);
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_latency")] public static partial int AudioOutputLatency(IntPtr output, out double seconds);
    /// <summary>
    /// Takes separate left and right pointers with a single frame count, which is why Schedule
    /// first checks that both channels have equal length.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_schedule")] public static unsafe partial int AudioOutputSchedule(IntPtr output, float* left, float* right, uint frames, double atSeconds);
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_stats")] public static partial int AudioOutputStatsOf(IntPtr output, out AudioStats stats);
    [LibraryImport(Library, EntryPoint = "prirovia_audio_output_destroy")] public static partial void AudioOutputDestroy(IntPtr output);
    [LibraryImport(Library, EntryPoint = "prirovia_media_abi")] public static partial int Abi();
    [LibraryImport(Library, EntryPoint = "prirovia_media_decoder_supported")] public static partial int DecoderSupported(int codec, uint width, uint height, out int supported);
    /// <summary>
    /// DecoderCreate returns zero on failure with the status in result, which the Instance
    /// constructor turns into an exception.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_create")] public static partial IntPtr DecoderCreate(int codec, int flags, out int result);
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_decode")] public static unsafe partial int DecoderDecode(IntPtr decoder, byte* data, uint size, int key, long timestamp);
    /// <summary>
    /// Instance keeps calling this while it returns 1, and every frame handed out must eventually
    /// reach FrameRelease through DecodedPicture.Close.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_take_output")] public static partial int DecoderTakeOutput(IntPtr decoder, out IntPtr frame);
    [LibraryImport(Library, EntryPoint = "prirovia_frame_info")] public static partial int FrameInfoOf(IntPtr frame, out FrameInfo info);
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_queue_size")] public static partial int DecoderQueueSize(IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_held_frames")] public static partial int DecoderHeldFrames(IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_hardware")] public static partial int DecoderHardware(IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_decoder_destroy")] public static partial void DecoderDestroy(IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_frame_release")] public static partial void FrameRelease(IntPtr frame);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_create")] public static partial IntPtr PresenterCreate(IntPtr hwnd, int flags, out int result);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_present")] public static partial int PresenterPresent(IntPtr presenter, IntPtr frame);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_prepare")] public static partial int PresenterPrepare(IntPtr presenter, IntPtr decoder);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_clear")] public static partial int PresenterClear(IntPtr presenter);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_stats")] public static partial int PresenterStatsOf(IntPtr presenter, out PresenterStats stats);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_set_frame_rate")] public static partial int PresenterSetFrameRate(IntPtr presenter, int fps);
    [LibraryImport(Library, EntryPoint = "prirovia_presenter_destroy")] public static partial void PresenterDestroy(IntPtr presenter);
}

public static class WindowsDesktopSound
{
    public static bool DecoderAvailable()
    {
        // A missing library or export yields false instead of throwing, but any other exception
        // still propagates.
        try { return NativeMedia.OpusDecoderSupported(out var supported) == 0 && supported != 0; }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// ClearInterval casts its handle to LoopInterval, so it must only receive handles returned by
    /// SetInterval.
    /// </summary>
    public static KernelDesktopSoundDeps Deps() => new()
    {
        CreateDecoder = (output, error) => new OpusDecoder(output, error),
        CreateOutput = () => new WasapiOutput(),
        SetInterval = (callback, ms) => new LoopInterval(callback, ms),
        ClearInterval = handle => ((LoopInterval)handle).Cancel()
    };

    public sealed class OpusDecoder : IKernelDesktopSoundDecoder
    {
        /// <summary>
        /// Capacity per channel of the buffers each decode call passes to the native decoder.
        /// </summary>
        const int MaximumFrames = 5760;
        readonly Action<KernelDesktopSoundPcm> output;
        readonly Action error;
        IntPtr decoder;
        readonly SynchronizationContext? context = SynchronizationContext.Current;

        public OpusDecoder(Action<KernelDesktopSoundPcm> output, Action error)
        {
            this.output = output; this.error = error;
            decoder = NativeMedia.OpusDecoderCreate(out var result);
            if (decoder == 0) throw new InvalidOperationException($"desktop-sound-decoder-unavailable:{result:x8}");
        }

        public void Decode(byte[] opus, double timestampUs)
        {
            if (decoder == 0) throw new InvalidOperationException("desktop-sound-decoder-closed");
            // Fresh buffers on every call, and the range slices below copy out exactly count
            // samples, so delivered PCM arrays never share storage.
            var left = new float[MaximumFrames];
            var right = new float[MaximumFrames];
            int status;
            uint count;
            unsafe
            {
                fixed (byte* data = opus)
                fixed (float* leftPointer = left)
                fixed (float* rightPointer = right)
                    status = NativeMedia.OpusDecoderDecode(decoder, data, (uint)opus.Length, (long)timestampUs, leftPointer, rightPointer, (uint)left.Length, out count);
            }
            // A failed decode or a decode that yields zero frames leaves pcm null, and zero frames
            // without an error delivers nothing.
            var pcm = status == 0 && count > 0 ? new KernelDesktopSoundPcm(left[..(int)count], right[..(int)count]) : null;
            // Unlike the video Instance, this posts whenever a context exists, even if the caller
            // is already on it, so delivery then always happens after Decode returns.
            if (context is null) Post();
            else context.Post(_ => Post(), null);
            void Post()
            {
                // The closed check runs at delivery time, so a decoder closed in between drops
                // both error and output.
                if (decoder == 0) return;
                if (status != 0) error();
                else if (pcm is not null) output(pcm);
            }
        }

        public void Close()
        {
            var handle = decoder;
            decoder = 0;
            if (handle != 0) NativeMedia.OpusDecoderDestroy(handle);
        }
    }

    public sealed class WasapiOutput : IKernelDesktopSoundOutput
    {
        IntPtr output;

        public WasapiOutput()
        {
            output = NativeMedia.AudioOutputCreate(out var result);
            if (output == 0) throw new InvalidOperationException($"desktop-sound-output-unavailable:{result:x8}");
        }
        /// <summary>
        /// Status codes are ignored, and a closed output reports zero for both time and latency.
        /// </summary>
        public double Now() => output == 0 ? 0 : (NativeMedia.AudioOutputNow(output, out var seconds), seconds).seconds;
        public double Latency() => output == 0 ? 0 : (NativeMedia.AudioOutputLatency(output, out var seconds), seconds).seconds;
        public unsafe void Schedule(KernelDesktopSoundPcm pcm, double atSeconds)
        {
            // Mismatched channel lengths or a closed output drop the PCM silently, and the native
            // schedule status is discarded.
            if (output == 0 || pcm.Left.Length != pcm.Right.Length) return;
            fixed (float* left = pcm.Left)
            fixed (float* right = pcm.Right)
                NativeMedia.AudioOutputSchedule(output, left, right, (uint)pcm.Left.Length, atSeconds);
        }
        public NativeMedia.AudioStats Stats => output == 0 ? default : (NativeMedia.AudioOutputStatsOf(output, out var stats), stats).stats;
        public void Close()
        {
            var handle = output;
            output = 0;
            if (handle != 0) NativeMedia.AudioOutputDestroy(handle);
        }
    }

    /// <summary>
    /// Cancellable repeating callback that uses MediaLoop's own interval when that is the current
    /// context and otherwise falls back to a thread-pool Timer.
    /// </summary>
    sealed class LoopInterval
    {
        readonly Action cancel;
        public LoopInterval(Action callback, double ms)
        {
            if (SynchronizationContext.Current is MediaLoop loop) { cancel = loop.Interval(callback, ms).Cancel; return; }
            var context = SynchronizationContext.Current; var stopped = false;
            // ms is clamped to at least one millisecond, so 0 gives a 1 ms period, and the first
            // tick comes one period after creation.
            var period = TimeSpan.FromMilliseconds(Math.Max(1, ms));
            var timer = new Timer(_ =>
            {
                // stopped is checked when the callback runs, not when it is posted, so a tick
                // already queued before Cancel never invokes the callback.
                if (context is null) { if (!stopped) callback(); }
                else context.Post(_ => { if (!stopped) callback(); }, null);
            }, null, period, period);
            cancel = () => { stopped = true; timer.Dispose(); };
        }
        public void Cancel() => cancel();
    }
}
