/*
 * Defines the fixed cancel-code strings and maps native failure stage names onto them. FromNative
 * checks exact stage names first, then the set of encoder configuration stages, then prefix
 * families, and falls back to Other.
 */
namespace Prirovia.Desktop.Host.Kernel;

public static class SessionKernelCancelCodes
{
    public const string CaptureWgcDeadline = "capture-wgc-deadline";
    public const string Capture = "capture";
    public const string EncoderConfig = "encoder-config";
    public const string EncoderOutputDeadline = "encoder-output-deadline";
    public const string Encoder = "encoder";
    public const string CodecLevel = "codec-level";
    public const string CodecFallback = "codec-fallback";
    public const string ProfileRejected = "profile-rejected";
    public const string Transport = "transport";
    public const string Negotiation = "negotiation";
    public const string NativeExit = "native-exit";
    public const string StartTimeout = "start-timeout";
    public const string Signaling = "signaling";
    public const string Other = "other";

    /// <summary>
    /// Holds all fourteen constants in declaration order; FromNative never returns ProfileRejected,
    /// StartTimeout or Signaling.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [CaptureWgcDeadline, Capture, EncoderConfig, EncoderOutputDeadline, Encoder, CodecLevel, CodecFallback,
            ProfileRejected, Transport, Negotiation, NativeExit, StartTimeout, Signaling, Other];

    /// <summary>
    /// This set is checked before the general "encoder." prefix, so "encoder.bitrate" maps to
    /// EncoderConfig rather than Encoder; matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> EncoderConfigStages = new(StringComparer.Ordinal)
    {
        "encoder.configuration", "encoder.hardware_configuration", "encoder.set_output_type", "encoder.set_input_type",
        "encoder.gop_size", "encoder.low_latency", "encoder.rate_control", "encoder.enumerate_hardware",
        "encoder.enumeration_attributes", "encoder.software_unavailable", "encoder.mf_startup", "encoder.dxgi_manager",
        "encoder.adapter", "encoder.video_device", "encoder.multithread", "encoder.start_stream",
        "encoder.constrained_baseline_required", "encoder.bitrate", "encoder.bitrate_range", "encoder.bitrate_readback",
        "encoder.bitrate_not_dynamic", "encoder.event", "encoder.output_info", "encoder.gpu_color_converter",
        "encoder.nv12_pool", "encoder.allocate_nv12", "encoder.reset_output_type"
    };

    /// <summary>
    /// Arms are tried top to bottom: "encoder.output_deadline" and
    /// "encoder.sps_exceeds_negotiated_level" hit their exact arms before any prefix,
    /// "capture.first_frame_deadline" gives CaptureWgcDeadline, "wgc.x" gives Capture and "ice_x"
    /// gives Transport, while null or "Encoder.x" gives Other.
    /// </summary>
    public static string FromNative(string stage) => stage switch
    {
        "capture.wgc_first_frame_deadline" or "capture.first_frame_deadline" => CaptureWgcDeadline,
        "encoder.output_deadline" => EncoderOutputDeadline,
        "encoder.invalid_negotiated_level" or "capture.dimensions_exceed_negotiated_level"
            or "encoder.dimensions_rate_exceed_negotiated_level" or "encoder.sps_exceeds_negotiated_level" => CodecLevel,
        "media.h264_fallback_failed" or "media.codec_negotiation_failed" => CodecFallback,
        "peer_connection_failed" or "remote_ice_failed" or "remote_ice_rejected" or "ice_discovery_extend_failed"
            or "ice_discovery_restore_failed" => Transport,
        "peer_initialization_failed" or "remote_description_failed" or "local_description_failed" or "answer_missing" => Negotiation,
        "native_initialization_failed" or "event_queue_overflow" => NativeExit,
        not null when EncoderConfigStages.Contains(stage) => EncoderConfig,
        not null when stage.StartsWith("encoder.", StringComparison.Ordinal) => Encoder,
        not null when stage.StartsWith("capture.", StringComparison.Ordinal) || stage.StartsWith("wgc.", StringComparison.Ordinal) => Capture,
        not null when stage.StartsWith("ice_", StringComparison.Ordinal) => Transport,
        _ => Other
    };
}
