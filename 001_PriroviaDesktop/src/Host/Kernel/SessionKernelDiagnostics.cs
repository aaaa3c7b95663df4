/*
 * Checks and normalizes the stage and code strings of session-kernel diagnostic events before they
 * reach a caller-supplied sink. Fixed and generated lists are combined into Stages and Codes,
 * which back ordinal hash sets. Emit forwards a pair only when its stage is whitelisted and its
 * code is null, whitelisted or accepted by NativeExitDiagnostics.Valid. Mapping helpers turn raw
 * inputs into strings drawn from those lists, so Emit's check accepts their results: native
 * command names and numeric results, integer upgrade statuses, server hello rejection codes and
 * native failure reasons. Static fields read earlier ones, so declaration order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Prirovia.Desktop.Host.Kernel;

public static class SessionKernelDiagnostics
{
    /// <summary>
    /// Native command kinds used to build rejection codes; ClassifyNativeCommand maps an operation
    /// name back to a member, with Unknown as the result for any name not in CommandOperationNames.
    /// </summary>
    internal enum NativeCommandOperation
    {
        Unknown,
        Start,
        Prepare,
        Activate,
        Renew,
        RelayCredential,
        Offer,
        Ice,
        Reply,
        ServiceReply,
        Source,
        Profile,
        CodecH264,
        Cursor,
        Desktop,
        LoginFrame,
        Stop,
        Shutdown,
    }

    /// <summary>
    /// One name per enum member, read in both directions: ClassifyNativeCommand goes from name to
    /// member and NativeCommandRejectionCode goes from member to name. A new member without an
    /// entry here cannot be classified, and its rejection codes fall back to "unknown".
    /// </summary>
    private static readonly IReadOnlyDictionary<NativeCommandOperation, string>
        CommandOperationNames = new Dictionary<NativeCommandOperation, string>
        {
            [NativeCommandOperation.Unknown] = "unknown",
            [NativeCommandOperation.Start] = "start",
            [NativeCommandOperation.Prepare] = "prepare",
            [NativeCommandOperation.Activate] = "activate",
            [NativeCommandOperation.Renew] = "renew",
            [NativeCommandOperation.RelayCredential] = "relay-credential",
            [NativeCommandOperation.Offer] = "offer",
            [NativeCommandOperation.Ice] = "ice",
            [NativeCommandOperation.Reply] = "reply",
            [NativeCommandOperation.ServiceReply] = "service-reply",
            [NativeCommandOperation.Source] = "source",
            [NativeCommandOperation.Profile] = "profile",
            [NativeCommandOperation.CodecH264] = "codec-h264",
            [NativeCommandOperation.Cursor] = "cursor",
            [NativeCommandOperation.Desktop] = "desktop",
            [NativeCommandOperation.LoginFrame] = "login-frame",
            [NativeCommandOperation.Stop] = "stop",
            [NativeCommandOperation.Shutdown] = "shutdown",
        };

    /// <summary>
    /// Each operation is crossed with the results -1 through -6 and null, so 18 operations times 7
    /// results give 126 codes. The null entry yields the "-rejected-unknown" suffix that
    /// NativeCommandRejectionCode also returns for any other result, which keeps all of its outputs
    /// inside this list. This field is built from CommandOperationNames, so that field must stay
    /// declared above it.
    /// </summary>
    public static readonly IReadOnlyList<string> NativeCommandRejectionCodes =
        CommandOperationNames.Keys.SelectMany(operation => new double?[]
        {
            -1,
            -2,
            -3,
            -4,
            -5,
            -6,
            null,
        }.Select(code => NativeCommandRejectionCode(operation, code))).ToArray();

    /// <summary>
    /// Suffixes that Stages turns into "host-retirement-input" and so on; a new entry becomes an
    /// accepted stage with no other change.
    /// </summary>
    public static readonly IReadOnlyList<string> HostRetirementStages =
    [
        "input",
        "http",
        "lan",
        "signal",
        "kernel",
        "authorization",
        "discovery",
        "helpers",
    ];

    /// <summary>
    /// Spread into Codes unchanged, so Emit accepts each of these as a code.
    /// </summary>
    public static readonly IReadOnlyList<string> SignalingFastPathFailureCodes =
    [
        "route-dns-timeout", "route-dns-failed",
        "route-interface-unavailable", "route-interface-failed",
        "route-tcp-failed", "route-prepare-timeout",
        "route-helper-failed", "route-tls-failed",
        "route-upgrade-failed", "route-cooldown",
        "route-other",
    ];

    /// <summary>
    /// The statuses that ChannelUpgradeRejectionCode reports by number; every other status
    /// collapses to the "-other" entry.
    /// </summary>
    public static readonly IReadOnlyList<string> ChannelUpgradeRejectionCodes =
    [
        "kernel-channel-upgrade-400",
        "kernel-channel-upgrade-401",
        "kernel-channel-upgrade-403",
        "kernel-channel-upgrade-404",
        "kernel-channel-upgrade-426",
        "kernel-channel-upgrade-429",
        "kernel-channel-upgrade-500",
        "kernel-channel-upgrade-502",
        "kernel-channel-upgrade-503",
        "kernel-channel-upgrade-504",
        "kernel-channel-upgrade-other",
    ];

    /// <summary>
    /// Exactly the seven results HelloRejectionCode can return, all of them also listed in Codes.
    /// </summary>
    public static readonly IReadOnlyList<string> HelloRejectionCodes =
    [
        "kernel-hello-rejected-access-expired",
        "kernel-hello-rejected-device-unavailable",
        "kernel-hello-rejected-update-required",
        "kernel-hello-rejected-capacity",
        "kernel-hello-rejected-request",
        "kernel-hello-rejected-service",
        "kernel-hello-rejected-other",
    ];

    /// <summary>
    /// Native failure reasons accepted verbatim: Codes includes them and NativeSet is built from
    /// them. CodecFallback, EncoderSoftware, NativeOrNull and NativeCode pass a reason through only
    /// if it appears here with exact case.
    /// </summary>
    public static readonly IReadOnlyList<string> NativeSessionFailureCodes =
    [
        "capture.access_lost",
        "capture.acquire",
        "capture.active",
        "capture.adapter",
        "capture.adapter_desc",
        "capture.device",
        "capture.dpi_context",
        "capture.dimensions_exceed_negotiated_level",
        "capture.display_changed",
        "capture.duplicate_output",
        "capture.factory",
        "capture.frame_pool_busy",
        "capture.multithread",
        "capture.no_fresh_frame",
        "capture.output",
        "capture.output1",
        "capture.output_desc",
        "capture.pixel_format",
        "capture.pointer_only", "capture.pool_texture",
        "capture.prepare_required", "capture.primary_output",
        "capture.rotation", "capture.rotation_convert",
        "capture.size_changed", "capture.start_required",
        "capture.texture", "capture.thread",
        "capture.timeout_range",
        "capture.wgc_first_frame_deadline",
        "encoder.adapter",
        "encoder.allocate_nv12",
        "encoder.bitrate",
        "encoder.bitrate_not_dynamic",
        "encoder.bitrate_range",
        "encoder.bitrate_readback", "encoder.bitstream",
        "encoder.configuration",
        "encoder.constrained_baseline_required",
        "encoder.contiguous",
        "encoder.dimensions_rate_exceed_negotiated_level",
        "encoder.dxgi_manager",
        "encoder.dynamic_bitrate_failed",
        "encoder.enumerate_hardware",
        "encoder.enumeration_attributes", "encoder.event",
        "encoder.event_error", "encoder.event_status",
        "encoder.event_type", "encoder.gop_size",
        "encoder.gpu_color_converter",
        "encoder.gpu_nv12_conversion",
        "encoder.hardware_configuration",
        "encoder.header", "encoder.header_format",
        "encoder.header_size",
        "encoder.input_argument",
        "encoder.input_backpressure",
        "encoder.input_credit_limit",
        "encoder.input_credit_pending",
        "encoder.input_device",
        "encoder.input_dimensions",
        "encoder.input_format",
        "encoder.input_metadata",
        "encoder.low_latency", "encoder.mf_startup",
        "encoder.multithread", "encoder.nv12_pool",
        "encoder.nv12_pool_busy", "encoder.nv12_surface",
        "encoder.output_buffer", "encoder.output_changed",
        "encoder.output_credit_limit",
        "encoder.output_deadline", "encoder.output_info",
        "encoder.output_lock", "encoder.output_pending",
        "encoder.output_size", "encoder.output_timestamp",
        "encoder.prepare_required",
        "encoder.process_input", "encoder.process_output",
        "encoder.rate_control",
        "encoder.reset_output_type",
        "encoder.set_bitrate",
        "encoder.set_input_type", "encoder.set_output_type",
        "encoder.software_readback", "encoder.software_unavailable",
        "encoder.sps_exceeds_negotiated_level",
        "encoder.start_stream", "encoder.thread",
        "encoder.timeout_range",
        "encoder.video_device", "event_queue_overflow",
        "grant_expired", "ice_mid_too_long",
        "media.codec_negotiation_failed",
        "media.h264_fallback_failed",
        "native_initialization_failed", "wgc.adapter_changed",
        "wgc.content_size_changed",
        "wgc.display_changed",
        "wgc.dpi_context",
        "wgc.dxgi_device",
        "wgc.frame_pool",
        "wgc.frame_pool_slot",
        "wgc.gpu_copy",
        "wgc.gpu_texture",
        "wgc.item_size_changed",
        "wgc.monitor_item",
        "wgc.next_frame",
        "wgc.no_fresh_frame",
        "wgc.pixel_format",
        "wgc.prepare_required",
        "wgc.rotation",
        "wgc.session", "wgc.start", "wgc.start_required", "wgc.support", "wgc.surface",
        "wgc.texture_size_changed",
        "wgc.thread",
        "wgc.timeout_range",
        "wgc.winrt_device",
    ];

    /// <summary>
    /// Whitelist of stage names for Emit, which drops any stage not listed. The host-retirement
    /// entries come first and are built from HostRetirementStages, so that list must be initialized
    /// before this field.
    /// </summary>
    public static readonly IReadOnlyList<string> Stages =
    [
        .. HostRetirementStages.Select(stage => "host-retirement-" + stage),
        "kernel-token-started",
        "kernel-token-ready",
        "kernel-token-failed",
        "kernel-channel-started",
        "kernel-channel-ready",
        "kernel-channel-failed",
        "kernel-channel-closed",
        "kernel-network-changed",
        "kernel-channel-unresponsive",
        "kernel-channel-delayed",
        "kernel-intent-received",
        "kernel-message-failed",
        "kernel-authorization-failed",
        "kernel-authority-refresh-started",
        "kernel-authority-refresh-ready",
        "kernel-authority-refresh-failed",
        "kernel-permission-required",
        "kernel-decision-sent",
        "kernel-ready-received",
        "kernel-session-ready",
        "kernel-turn-started",
        "kernel-turn-ready",
        "kernel-turn-failed",
        "kernel-offer-received",
        "kernel-offer-submitted",
        "kernel-answer-produced",
        "kernel-answer-submitted",
        "kernel-native-launch-started",
        "kernel-native-launch-ready",
        "kernel-native-session-started",
        "kernel-native-transport-connected",
        "kernel-native-first-capture",
        "kernel-native-control-open",
        "kernel-native-command-failed",
        "kernel-native-session-failed",
        "kernel-native-fatal",
        "kernel-native-fault-module",
        "kernel-session-closed",
        "kernel-recovery-scheduled",
        "kernel-recovery-restarting",
        "kernel-recovery-exhausted",
        "kernel-recovery-retirement-unconfirmed",
        "kernel-native-encoder-retire-settled",
        "kernel-native-encoder-retire-unconfirmed",
        "kernel-native-encoder-retire-parked",
        "kernel-native-cursor-enabled",
        "kernel-native-cursor-disabled",
        "kernel-native-cursor-wgc-fallback",
        "kernel-native-cursor-apply-failed",
        "kernel-native-display-woke",
        "kernel-native-display-on",
        "kernel-native-display-wake-timeout",
        "kernel-native-codec-fallback-local",
        "kernel-native-codec-fallback-receiver",
        "kernel-native-encoder-software",
        "kernel-native-encoder-bitrate-static",
        "kernel-native-capture-fallback",
        "kernel-cancel-code",
        "kernel-native-level-fit",
        "kernel-native-fallback-remembered",
        "kernel-native-fallback-forgotten",
        "kernel-native-fallback-seeded",
        "kernel-turn-prefetch-started",
        "kernel-turn-prefetch-used",
        "kernel-native-first-keyframe-encoded",
        "kernel-native-first-video-packet-sent",
        "kernel-native-source-resolved",
        "kernel-native-capture-warm",
        "kernel-native-capture-started",
        "kernel-native-capture-armed",
        "kernel-channel-route-physical",
        "kernel-channel-route-fallback",
        "kernel-channel-route-normal",
        "kernel-turn-refreshed",
        "kernel-turn-refresh-failed",
        "kernel-turn-refresh-stopped",
        "media-lan-route-on",
        "media-lan-route-off",
    ];

    /// <summary>
    /// Whitelist of codes for Emit, joined from fixed entries and the lists above; a duplicate
    /// would be harmless because CodeSet is a set. Each list spread here must be declared earlier,
    /// since static fields initialize in textual order and a later one would still be null.
    /// </summary>
    public static readonly IReadOnlyList<string> Codes =
    [
        "host-retirement-started",
        "host-retirement-confirmed",
        "host-retirement-unconfirmed",
        .. NativeSessionFailureCodes,
        .. NativeCommandRejectionCodes,
        "kernel-token-failed",
        "kernel-channel-failed",
        "kernel-channel-timeout",
        "kernel-channel-closed",
        "kernel-intent-failed",
        "kernel-ready-failed",
        "kernel-signal-failed",
        "kernel-message-invalid",
        "kernel-auth-submit-failed",
        "kernel-auth-relationship-failed",
        "kernel-auth-check-failed",
        "kernel-auth-decide-failed",
        "kernel-auth-publish-failed",
        "kernel-authority-refresh-failed",
        "kernel-turn-request-failed",
        "kernel-turn-binding-invalid",
        "kernel-send-failed",
        "kernel-native-command-rejected",
        "kernel-native-command-timeout",
        "kernel-native-session-failed",
        "kernel-native-closed",
        "kernel-native-fatal",
        "kernel-native-peer-init-failed",
        "kernel-native-remote-description-failed",
        "kernel-native-local-description-failed",
        "kernel-native-remote-ice-failed",
        "kernel-native-answer-missing",
        "kernel-native-capture-timeout",
        "kernel-native-capture-level-invalid",
        "kernel-native-peer-connection-failed",
        "kernel-native-control-invalid",
        .. SignalingFastPathFailureCodes,
        .. SessionKernelCancelCodes.All,
        .. ChannelUpgradeRejectionCodes,
        .. HelloRejectionCodes,
    ];

        /// <summary>
        /// Ordinal comparison makes lookups exact and case-sensitive, so "Kernel-Token-Ready" would
        /// not match "kernel-token-ready".
        /// </summary>
        private static readonly HashSet<string> StageSet = new(Stages, StringComparer.Ordinal);
        private static readonly HashSet<string> CodeSet = new(Codes, StringComparer.Ordinal);
        /// <summary>
        /// Holds only NativeSessionFailureCodes, which the pass-through helpers below consult.
        /// </summary>
        private static readonly HashSet<string> NativeSet = new(NativeSessionFailureCodes, StringComparer.Ordinal);
        /// <summary>
        /// Each entry also appears in Stages, so Emit accepts these stages like any other; nothing
        /// in this class reads this list.
        /// </summary>
        public static readonly IReadOnlyList<string> WindowsOnlyStages =
        [
            "kernel-native-fault-module",
            "kernel-native-encoder-bitrate-static",
            "kernel-native-capture-fallback",
            "kernel-cancel-code",
            "kernel-native-level-fit",
            "kernel-native-fallback-remembered",
            "kernel-native-fallback-forgotten",
            "kernel-native-fallback-seeded",
        ];

    /// <summary>
    /// Linear search by exact, case-sensitive string equality. Null or any unlisted name returns
    /// Unknown, and so does "unknown" itself; for example, "relay-credential" yields
    /// RelayCredential.
    /// </summary>
    internal static NativeCommandOperation ClassifyNativeCommand(string operation)
    {
        foreach (var (candidate, name) in CommandOperationNames)
            if (operation == name)
                return candidate;
        return NativeCommandOperation.Unknown;
    }

    /// <summary>
    /// Builds "kernel-native-command-{name}-rejected-{suffix}", using "unknown" as the name of a
    /// member missing from CommandOperationNames. Only the exact values -1 to -6 get a "minus-N"
    /// suffix, so -7, -1.5, NaN and null all give "unknown". For example, (Offer, -3) gives
    /// "kernel-native-command-offer-rejected-minus-3".
    /// </summary>
    internal static string NativeCommandRejectionCode(
        NativeCommandOperation operation,
        double? result
    ) =>
        "kernel-native-command-"
        + (CommandOperationNames.TryGetValue(operation, out var name)
            ? name
            : "unknown")
        + "-rejected-"
        + (result is -1.0
            ? "minus-1"
            : result is -2.0
                ? "minus-2"
                : result is -3.0
                    ? "minus-3"
                    : result is -4.0
                        ? "minus-4"
                        : result is -5.0
                            ? "minus-5"
                            : result is -6.0
                                ? "minus-6"
                                : "unknown");

    public static string ChannelUpgradeRejectionCode(int status)
    {
        // Invariant culture keeps the digits and minus sign independent of the current locale, so
        // the built string can match the list entries.
        var code = "kernel-channel-upgrade-"
            + status.ToString(CultureInfo.InvariantCulture);
        // For example, 429 gives "kernel-channel-upgrade-429", while 418 or 200 gives
        // "kernel-channel-upgrade-other".
        return ChannelUpgradeRejectionCodes.Contains(code)
            ? code
            : "kernel-channel-upgrade-other";
    }

    /// <summary>
    /// Collapses server rejection codes into the seven HelloRejectionCodes buckets. Both
    /// update-required variants share one bucket, as do the three service codes, and null or any
    /// unlisted code gives "kernel-hello-rejected-other".
    /// </summary>
    public static string HelloRejectionCode(string serverCode) =>
        serverCode switch
        {
            "session-kernel-access-expired" =>
            "kernel-hello-rejected-access-expired",
            "session-kernel-device-unavailable" =>
            "kernel-hello-rejected-device-unavailable",
            "session-kernel-host-update-required"
            or "session-kernel-client-update-required" =>
            "kernel-hello-rejected-update-required",
            "session-kernel-channel-capacity" =>
            "kernel-hello-rejected-capacity",
            "session-kernel-request-rejected" =>
            "kernel-hello-rejected-request",
            "session-kernel-service-disabled"
            or "session-kernel-service-host-required"
            or "session-kernel-service-identity-changed" =>
            "kernel-hello-rejected-service",
            _ => "kernel-hello-rejected-other",
        };

    /// <summary>
    /// Forwards an event to sink only when stage is in Stages and code is null, in Codes, or
    /// accepted by NativeExitDiagnostics.Valid for that stage. Any other event is dropped without
    /// notice.
    /// </summary>
    public static void Emit(Action<string, string?>? sink, string stage, string? code = null)
    {
        // Any exception from the set checks, NativeExitDiagnostics.Valid or the sink is swallowed,
        // so emitting a diagnostic never makes the calling code fail.
        try
        {
            if (!StageSet.Contains(stage)
                || (code is not null
                    && !CodeSet.Contains(code)
                    && !NativeExitDiagnostics.Valid(stage, code)))
                return;
            // With a null sink the call does nothing after validation.
            sink?.Invoke(stage, code);
        }
        catch { }
    }

    /// <summary>
    /// Only the exact reason "receiver" selects the receiver stage, with no code. Any other reason
    /// selects the local stage and keeps the reason as its code only if it is a native failure
    /// code. For example, "encoder.mf_startup" gives (local stage, "encoder.mf_startup"), while
    /// "timeout" gives (local stage, null).
    /// </summary>
    public static (string Stage, string? Code) CodecFallback(string reason) => reason switch
    {
        "receiver" =>
            ("kernel-native-codec-fallback-receiver", null),
        _ => (
            "kernel-native-codec-fallback-local",
            NativeSet.Contains(reason) ? reason : null),
    };

    /// <summary>
    /// Uses the same filter as the local branch of CodecFallback: the stage is fixed and the reason
    /// survives only if it is a native failure code.
    /// </summary>
    public static (string Stage, string? Code) EncoderSoftware(string reason) =>
        ("kernel-native-encoder-software",
            NativeSet.Contains(reason) ? reason : null);

    /// <summary>
    /// Returns the argument unchanged only when it is one of NativeSessionFailureCodes, and null
    /// otherwise.
    /// </summary>
    public static string? NativeOrNull(string stage) => NativeSet.Contains(stage) ? stage : null;

    public static string NativeCode(object? value)
    {
        // A value that is not a string, such as a number, becomes null here and ends at the
        // default "kernel-native-session-failed".
        var code = value as string;
        // Arm order matters: "capture.wgc_first_frame_deadline" and
        // "capture.dimensions_exceed_negotiated_level" are also native failure codes, but the
        // explicit arms before the pass-through arm translate them to kernel codes. Other native
        // failure codes pass through unchanged. Every result here is in Codes, so Emit accepts it.
        return code switch
        {
            "peer_initialization_failed" =>
                "kernel-native-peer-init-failed",
            "remote_description_failed" =>
                "kernel-native-remote-description-failed",
            "local_description_failed" =>
                "kernel-native-local-description-failed",
            "remote_ice_failed" or "remote_ice_rejected" =>
                "kernel-native-remote-ice-failed",
            "answer_missing" =>
                "kernel-native-answer-missing",
            "capture.wgc_first_frame_deadline" =>
                "kernel-native-capture-timeout",
            "capture.dimensions_exceed_negotiated_level" =>
                "kernel-native-capture-level-invalid",
            "peer_connection_failed" =>
                "kernel-native-peer-connection-failed",
            "control_message_bounds" =>
                "kernel-native-control-invalid",
            { } known when NativeSet.Contains(known) => known,
            _ => "kernel-native-session-failed",
        };
    }
}
