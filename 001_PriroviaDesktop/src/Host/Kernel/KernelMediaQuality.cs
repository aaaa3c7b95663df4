/*
 * Validates single-line text output from the native media sampler and turns it into JSON samples
 * or stage markers. Reader.Push splits the byte stream into lines. Reader.Line checks each line
 * against the current generation: quality lines go through Parse to the accept callback, profile
 * lines go through ParseProfile, and fixed-format marker lines are matched by the regexes and
 * passed to the stage, fallback and retirement callbacks. Any key, value or shape outside the
 * whitelists makes Parse or ParseProfile return null, so no partial sample is delivered. Recorder
 * keeps a rolling Window of accepted samples and rewrites a diagnostics JSON file in the
 * background at most once every five seconds.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Kernel;

/// <summary>
/// One silent <c>cdk-media quality</c> line: whitelist or nothing delivered.
/// </summary>
public static partial class KernelMediaQuality
{
    /// <summary>
    /// Parse and ParseProfile reject any line longer than this. Reader drops any line whose
    /// buffered text would grow past it.
    /// </summary>
    public const int LineLimit = 4096;
    /// <summary>
    /// Equals 2^53 − 1, the largest integer a double holds exactly. Parse rejects any quality
    /// number above it.
    /// </summary>
    private const double MaxSafe = 9007199254740991d;

    /// <summary>
    /// Per-key ceilings for NAT fields. Parse accepts these only as plain digit strings at or below
    /// the listed maximum, so nat_route=3 rejects the whole line because its maximum is 2.
    /// </summary>
    private static readonly (string Key, double Max)[] NatLimits = [
        ("nat_present", 1), ("nat_preparation", 5), ("nat_reason", 7), ("nat_state", 9),
        ("nat_route", 2), ("nat_configured_servers", 8), ("nat_resolved_servers", 8),
        ("nat_matching_allocations", 128), ("nat_wire_in", MaxSafe),
        ("nat_wire_out", MaxSafe), ("nat_rounds", MaxSafe), ("nat_failures", MaxSafe),
        ("nat_adopted", MaxSafe), ("nat_direct_observed", MaxSafe), ("nat_rejected", MaxSafe),
        ("nat_carriers", 4), ("nat_generations", 64), ("nat_local_families", 3),
        ("nat_peer_families", 3), ("nat_handshake", 1), ("nat_last_failure_state", 10),
        ("nat_local_pattern", 4), ("nat_peer_pattern", 4), ("nat_strategy", 6),
        ("nat_mapping_sent", MaxSafe), ("nat_mapping_accepted", MaxSafe),
        ("nat_mapping_rejected", MaxSafe), ("nat_mapping_timeouts", MaxSafe),
        ("nat_mapping_errors", MaxSafe), ("nat_punch_sockets", 300),
        ("nat_punch_requests", MaxSafe), ("nat_punch_responses", MaxSafe),
        ("nat_punch_received", MaxSafe), ("nat_punch_authenticated", MaxSafe),
        ("nat_punch_rejected", MaxSafe), ("nat_punch_dropped", MaxSafe),
        ("nat_punch_timeouts", MaxSafe), ("nat_quality_samples", MaxSafe),
        ("nat_quality_duplicates", MaxSafe), ("nat_quality_rejected", MaxSafe),
        ("nat_quality_requests", MaxSafe), ("nat_quality_relay", 1),
        ("nat_quality_tls", 1), ("nat_quality_local_tls", 16),
        ("nat_quality_peer_tls", 16), ("nat_restart_capable", 1), ("nat_restart_phase", 15),
        ("nat_restart_attempts", MaxSafe), ("nat_restart_complete", MaxSafe),
        ("nat_restart_rollback", MaxSafe), ("nat_restart_fallback", MaxSafe),
        ("nat_restart_rejected", MaxSafe), ("nat_restart_timeout", MaxSafe),
    ];

    /// <summary>
    /// Keys that every quality line must carry. Only rtt_seconds and available_outgoing_bps may be
    /// absent, because they are also listed in RequiredOptional.
    /// </summary>
    private static readonly string[] Numeric = [
        "width", "height", "bytes_sent", "frames_encoded", "qp_sum", "target_bps",
        "selected_pair", "rtt_seconds", "available_outgoing_bps",
    ];

    /// <summary>
    /// These keys, like the next three groups, go into WholeIntegers, so they must be plain digits
    /// with no fraction or exponent.
    /// </summary>
    private static readonly string[] IceIntegers = [
        "ice_direct_req", "ice_direct_resp", "ice_epoch", "ice_age_ms", "ice_connected_ms", "ice_window_ms",
    ];
    /// <summary>
    /// Parse range-checks several of these individually, for example encoder_*_bps up to
    /// 1,000,000,000, bwe_delay_state up to 2 and bwe_loss_q8 up to 255.
    /// </summary>
    private static readonly string[] CongestionIntegers = [
        "encoder_target_bps", "encoder_budget_bps", "encoder_link_bps", "bwe_delay_bps",
        "bwe_delay_min_bps", "bwe_delay_state", "bwe_overuse_events", "bwe_loss_bps", "bwe_loss_q8",
        "bwe_probe_bps", "bwe_probe_failures", "network_wait_max_us", "worker_wait_max_us",
        "bwe_delay_age_ms", "bwe_loss_age_ms", "bwe_probe_age_ms",
    ];
    /// <summary>
    /// Range checks in Parse: cadence_limited is at most 1, route_bind_error at most 65535,
    /// transport_ceiling_bps at most 1,000,000,000, and encoder_fps digits-only up to MaxFrameRate.
    /// </summary>
    private static readonly string[] PolicyIntegers = [
        "transport_ceiling_bps", "encoder_fps", "cadence_limited",
        "encoder_drop_cadence", "encoder_drop_paused", "encoder_drop_backpressure", "encoder_drop_stale",
        "route_bound_v4", "route_bound_v6", "route_bind_failed", "route_bind_unmatched",
        "route_bind_any", "route_bind_error", "route_dns_ok", "route_dns_failed", "route_dns_rejected",
    ];
    /// <summary>
    /// Pickup-latency histogram buckets and a preemption counter. They are checked only as whole
    /// integers.
    /// </summary>
    private static readonly string[] CapturePickupIntegers = [
        "idle_pickup_le_1ms", "idle_pickup_le_2ms", "idle_pickup_le_4ms", "idle_pickup_le_8ms",
        "idle_pickup_le_16ms", "idle_pickup_le_33ms", "idle_pickup_le_66ms", "idle_pickup_gt_66ms",
        "copy_preempt_count",
    ];

    /// <summary>
    /// Encoder and capture progress fields must be digits-only and within the listed cap. enc_codec
    /// additionally passes only as 0, 264 or 265 once it clears its cap of 265.
    /// </summary>
    private static readonly (string Key, double Max)[] MacProgressLimits = [
        ("source_frames", MaxSafe), ("capture_delivered", MaxSafe), ("capture_geometry_reject", MaxSafe), ("capture_binding_reject", MaxSafe),
        ("enc_create", MaxSafe), ("enc_init", MaxSafe), ("enc_release", MaxSafe), ("enc_in", MaxSafe),
        ("enc_out", MaxSafe), ("enc_error", MaxSafe), ("enc_unbound", MaxSafe), ("enc_busy", MaxSafe),
        ("enc_width", 16384), ("enc_height", 16384), ("enc_fps", MaxFrameRate), ("enc_codec", 265),
        ("enc_level", 255), ("enc_state", 3), ("enc_reason", 13)
    ];
    /// <summary>
    /// Codec-negotiation fields that H264Reason reads. They must be digits-only and are capped the
    /// same way as MacProgressLimits.
    /// </summary>
    private static readonly (string Key, double Max)[] CodecLimits = [
        ("enc_tier", 1), ("hevc_probe_level", 255), ("hevc_probe_tier", 1), ("codec_fallback", 2),
        ("offer_h265_main_level", 255), ("offer_h265_high_level", 255),
        ("offer_h264_level", 255), ("offer_flexfec", 1),
        ("hevc_probe_4k_reason", 14), ("hevc_local_failures", 3),
    ];
    /// <summary>
    /// Parse writes null for any of these keys that is missing instead of rejecting the line. This
    /// order, placed after Numeric, becomes the property order of the output object.
    /// </summary>
    private static readonly string[] OptionalNumeric = [
        "encoder_hardware", "packets_sent", "retransmitted_packets", "nack_count", "pli_count", "key_frames",
        .. MacProgressLimits.Select(item => item.Key),
        .. CodecLimits.Select(item => item.Key),
        .. CongestionIntegers, .. CapturePickupIntegers, .. PolicyIntegers,
        .. NatLimits.Select(item => item.Key),
        "retransmitted_bytes", "header_bytes_sent", "total_encode_seconds", "total_send_delay_seconds",
        "rtx_active", "remote_fraction_lost", "remote_rtt_seconds", "fresh_capture_count",
        "capture_age_samples", "capture_timestamp_ahead_count", "total_capture_age_seconds",
        "max_capture_age_seconds", "requested_fps", "applied_fps",
        "ice_pairs_seen", "ice_direct_pairs", "ice_direct_succeeded", "ice_direct_failed",
        "ice_direct_sent_pairs", "ice_direct_responded_pairs", "ice_direct_nominated",
        "ice_relay_pairs", "ice_unknown_pairs",
        .. IceIntegers,
        "selected_pair_seq",
    ];
    /// <summary>
    /// Text fields. If a field is absent or "unknown" it becomes null; any value not listed here
    /// rejects the line.
    /// </summary>
    private static readonly (string Key, string[] Values)[] Enums = [
        ("limited_by", ["none", "cpu", "bandwidth", "other"]),
        ("capture_backend", ["dda", "wgc", "sck"]),
        ("encoder_backend", ["mf-d3d11-h264", "videotoolbox"]),
        ("ice_window", ["pending", "extended", "closed"]),
        ("route_policy", ["system", "interface"]),
        ("local_type", ["host", "srflx", "prflx", "relay"]),
        ("remote_type", ["host", "srflx", "prflx", "relay"]),
        ("protocol", ["udp", "tcp"]), ("pair_scope", ["lan", "other"]),
    ];
    /// <summary>
    /// Every token key in a quality line must be in this set, or the line is rejected. time_us is
    /// allowed but is not copied into the output.
    /// </summary>
    private static readonly HashSet<string> AllowedKeys = new([
        "time_us", .. Numeric, .. OptionalNumeric,
        .. Enums.Select(item => item.Key),
    ], StringComparer.Ordinal);
    /// <summary>
    /// Keys whose absence Parse tolerates. A missing key outside this set, such as width, rejects
    /// the line.
    /// </summary>
    private static readonly HashSet<string> RequiredOptional = new([
        "rtt_seconds", "available_outgoing_bps", .. OptionalNumeric,
    ], StringComparer.Ordinal);
    /// <summary>
    /// Keys whose values must be plain digits and pass JsJson.IsSafeInteger, so "1.0" or "1e3" is
    /// rejected even though Decimal matches it.
    /// </summary>
    private static readonly HashSet<string> WholeIntegers = new([
        .. IceIntegers, .. CongestionIntegers, .. CapturePickupIntegers, .. PolicyIntegers,
        "selected_pair_seq",
    ], StringComparer.Ordinal);
    /// <summary>
    /// Built from the limit tables so Parse can test membership and fetch the ceiling in a single
    /// TryGetValue.
    /// </summary>
    private static readonly Dictionary<string, double> Nat = NatLimits.ToDictionary(
        item => item.Key, item => item.Max, StringComparer.Ordinal);
    private static readonly Dictionary<string, double> Mac = MacProgressLimits.ToDictionary(
        item => item.Key, item => item.Max, StringComparer.Ordinal);

    private static readonly Dictionary<string, double> Codec = CodecLimits.ToDictionary(
        item => item.Key, item => item.Max, StringComparer.Ordinal);

    /// <summary>
    /// Matches an unsigned decimal with an optional fraction and exponent. There is no sign or
    /// leading dot, so "-1", ".5" and "1e" fail while "1.5e3" passes as 1500.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z")]
    private static partial Regex Decimal();
    /// <summary>
    /// Matches plain digits only. It is used wherever a field must be a non-negative integer
    /// literal.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\z")]
    private static partial Regex Digits();

    /// <summary>Parse the exact sampler emission for the expected generation.</summary>
    public static JsonObject? Parse(string line, long? generation)
    {
        // The trailing space in the prefix pins the exact generation. With generation 7, a line
        // starting "cdk-media quality generation=70 " fails. A null generation always yields null.
        if (generation is not { } requested
            || line.Length > LineLimit
            || !line.StartsWith($"cdk-media quality generation={requested} ", StringComparison.Ordinal))
            return null;
        // TryAdd fails on a repeated key, so duplicates reject the line instead of overwriting the
        // earlier value.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Skip(3) drops "cdk-media", "quality" and the generation token that the prefix already
        // checked. An empty token from a doubled space splits into one part and fails the pair
        // check.
        foreach (var token in JsTrimEnd(line).Split(' ').Skip(3))
        {
            // A value that contains '=' splits into more than two parts and is rejected.
            var pair = token.Split('=');
            if (pair.Length != 2 || !fields.TryAdd(pair[0], pair[1]) || !AllowedKeys.Contains(pair[0]))
                return null;
        }
        var selected = fields.GetValueOrDefault("selected_pair");
        // selected_pair must be literally 0 or 1. Values like "unknown" or "1.0" reject the line.
        if (selected is not ("0" or "1")) return null;
        var output = new JsonObject();
        // Required keys are processed first, then optional ones. Each value passes every check
        // that applies to its key before it is stored.
        foreach (var key in Numeric.Concat(OptionalNumeric))
        {
            if (!fields.TryGetValue(key, out var raw))
            {
                // A missing key that is not in RequiredOptional rejects the line. A tolerated one
                // falls through as null.
                if (!RequiredOptional.Contains(key)) return null;
                raw = null;
            }
            // "unknown" becomes null for every key, including capped ones, so the range checks
            // apply only to numbers actually sent.
            if (raw is null || raw == "unknown") { output[key] = null; continue; }
            // This is the general gate. The text must be an unsigned decimal that parses to a
            // finite double no larger than MaxSafe.
            if (!Decimal().IsMatch(raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                !double.IsFinite(number) || number > MaxSafe) return null;
            // encoder_hardware accepts only the literal strings 0 or 1, not "1.0".
            if (key == "encoder_hardware" && raw is not ("0" or "1")) return null;
            if (WholeIntegers.Contains(key) && (!Digits().IsMatch(raw) || !JsJson.IsSafeInteger(number))) return null;
            // Frame-rate keys must be digit strings between 0 and 240.
            if ((key == "requested_fps" || key == "applied_fps" || key == "encoder_fps") &&
                (!Digits().IsMatch(raw) || number > MaxFrameRate)) return null;
            // Key-specific ceilings. For example, bwe_probe_age_ms=180001 rejects the line while
            // 180000 passes.
            if ((key == "cadence_limited" && number > 1) ||
                (key == "route_bind_error" && number > 65535) ||
                ((key is "bwe_delay_age_ms" or "bwe_loss_age_ms" or "bwe_probe_age_ms") && number > 180_000) ||
                ((key is "transport_ceiling_bps" or "encoder_target_bps" or "encoder_budget_bps" or "encoder_link_bps") && number > 1_000_000_000) ||
                (key == "bwe_delay_state" && number > 2) || (key == "bwe_loss_q8" && number > 255) ||
                ((key is "network_wait_max_us" or "worker_wait_max_us") && number > 180_000_000)) return null;
            // NAT keys must be digits, a safe integer and no larger than their table maximum.
            if (Nat.TryGetValue(key, out var natMax) && (!Digits().IsMatch(raw) || !JsJson.IsSafeInteger(number) || number > natMax))
                return null;
            if (Mac.TryGetValue(key, out var macMax) && (!Digits().IsMatch(raw) || number > macMax))
                return null;
            if (Codec.TryGetValue(key, out var codecMax) && (!Digits().IsMatch(raw) || number > codecMax))
                return null;
            // Clearing the 265 cap is not enough. enc_codec=100 passes the cap but is rejected
            // here.
            if (key == "enc_codec" && number is not (0 or 264 or 265)) return null;
            output[key] = number;
        }
        // Enum keys are never required. A missing key reads as null, like "unknown".
        foreach (var (key, allowed) in Enums)
        {
            fields.TryGetValue(key, out var raw);
            if (raw is null || raw == "unknown") output[key] = null;
            else if (allowed.Contains(raw)) output[key] = raw;
            else return null;
        }
        // Every Numeric, OptionalNumeric and Enums key is present in the result, with a number,
        // string or null.
        return output;
    }

    /// <summary>
    /// Both parsers trim through HostJs.TrimEnd only after checking length and prefix on the
    /// untrimmed text.
    /// </summary>
    private static string JsTrimEnd(string value) => HostJs.TrimEnd(value);

    /// <summary>
    /// A shared frame-rate ceiling, used by Parse for the fps keys and enc_fps and by ParseProfile
    /// for requested_fps and applied_fps.
    /// </summary>
    public const int MaxFrameRate = 240;
    /// <summary>
    /// These are the only profile keys that ParseProfile reads. Any other key in a profile line is
    /// skipped, not rejected.
    /// </summary>
    private static readonly Dictionary<string, double> ProfileLimits = new(StringComparer.Ordinal)
    {
        ["quality"] = 255, ["requested_fps"] = MaxFrameRate, ["applied_fps"] = MaxFrameRate,
        ["width"] = 16384, ["height"] = 16384, ["cap_kbps"] = 1_000_000,
        ["box_width"] = 8192, ["box_height"] = 8192, ["codec"] = 265, ["level"] = 255,
    };
    /// <summary>
    /// Maps timing events to capture-stage markers. A timing event not listed here produces no
    /// marker.
    /// </summary>
    private static readonly Dictionary<string, string> CaptureStages = new(StringComparer.Ordinal)
    {
        ["source-resolved"] = "kernel-native-source-resolved",
        ["capture-warm"] = "kernel-native-capture-warm",
        ["capture-started"] = "kernel-native-capture-started",
        ["capture-armed"] = "kernel-native-capture-armed",
    };

    /// <summary>Parse the exact sampler's one-second profile observation.</summary>
    public static JsonObject? ParseProfile(string line, long? generation)
    {
        // The prefix is matched in the same way as in Parse, and a null generation yields null.
        if (generation is not { } requested || line.Length > LineLimit ||
            !line.StartsWith($"cdk-media profile generation={requested} ", StringComparison.Ordinal)) return null;
        var fields = new JsonObject();
        foreach (var token in JsTrimEnd(line).Split(' ').Skip(3))
        {
            var pair = token.Split('=');
            // An empty key or a token without exactly one '=' rejects the line, even when the key
            // would otherwise be ignored.
            if (pair.Length != 2 || pair[0].Length == 0) return null;
            // Unlike Parse, unknown keys are tolerated, so newer sampler fields do not break
            // profile parsing.
            if (!ProfileLimits.TryGetValue(pair[0], out var limit)) continue;
            // The nine-digit bound keeps values at or below 999,999,999 before the per-key limit
            // applies. A repeated known key rejects the line.
            if (fields.ContainsKey(pair[0]) || !Digits().IsMatch(pair[1]) || pair[1].Length > 9 ||
                !double.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
                value > limit) return null;
            fields[pair[0]] = value;
        }
        // applied_fps is required and must be positive. If it is missing, the indexer gives null,
        // which fails the pattern.
        if (!(fields["applied_fps"]?.Num() is > 0)) return null;
        // codec is optional, but when present it must be 0, 264 or 265.
        if (fields["codec"]?.Num() is { } codec and not (0 or 264 or 265)) return null;
        return fields;
    }

    /// <summary>Native reason only after the sender accepted a Baseline answer.</summary>
    internal static string? H264Reason(JsonObject sample)
    {
        // Returns null unless the encoder reports H.264. After that, the checks run in priority
        // order and the first match wins.
        if (sample["enc_codec"]?.Num() is not 264) return null;
        if (sample["codec_fallback"]?.Num() is 1 or 2) return "fallback";
        var mainLevel = sample["offer_h265_main_level"]?.Num();
        var highLevel = sample["offer_h265_high_level"]?.Num();
        // If the viewer offered level 0 for both H.265 profiles, the result is "viewer-no-hevc",
        // even if the host probe also reports level 0.
        if (mainLevel == 0 && highLevel == 0) return "viewer-no-hevc";
        if (sample["hevc_probe_level"]?.Num() == 0) return "host-no-hevc";
        if (sample["hevc_local_failures"]?.Num() >= 3) return "cooldown";
        // Example: main level 0, high level 186 and probe tier 0 give "tier". The same offer with
        // probe tier 1 gives "negotiated-avc".
        if (mainLevel == 0 && highLevel > 0 && sample["hevc_probe_tier"]?.Num() == 0) return "tier";
        // "unconfirmed" covers offers where neither level is positive, including missing levels,
        // because comparisons on null are false.
        return mainLevel > 0 || highLevel > 0 ? "negotiated-avc" : "unconfirmed";
    }

    /// <summary>Async-only diagnostics writer; no UI message waits for it.</summary>
    public static Action<JsonObject, object> Recorder(string userData)
    {
        // Each Recorder call gets its own window, timer and write flag. These are shared by every
        // invocation of the returned delegate.
        var window = new Window(MonoClock.NowMs);
        // Negative infinity lets the first sample through the five-second throttle.
        var last = double.NegativeInfinity;
        // Set to 1 while a background write runs. The delegate skips samples until the write
        // finishes.
        var writing = 0;
        var directory = Path.Combine(userData, "diagnostics");
        return (sample, stream) =>
        {
            var now = MonoClock.NowMs;
            // Samples that are throttled or arrive during a write are dropped before reaching the
            // window. Stored entries are therefore at least five seconds apart, and 120 of them
            // span at least about ten minutes.
            if (now - last < 5000 || Volatile.Read(ref writing) == 1) return;
            last = now;
            // Append returns an array copy, so the background task reads a fixed list while later
            // calls keep changing the window.
            var entries = window.Append(now, sample, stream);
            // The flag is raised before the task starts. The task's finally block clears it even
            // when the write throws, and its catch discards every exception.
            Interlocked.Exchange(ref writing, 1);
            Task.Run(() => { try
            {
                var root = new DirectoryInfo(userData);
                // The task gives up if the user-data root, the diagnostics folder or the target
                // file is a link, or if the target path is a directory.
                if (!root.Exists || root.LinkTarget != null) return;
                Directory.CreateDirectory(directory);
                var parent = new DirectoryInfo(directory);
                if (!parent.Exists || parent.LinkTarget != null) return;
                var path = Path.Combine(directory, "native-media-quality-v1.json");
                var file = new FileInfo(path);
                if (file.Exists && file.LinkTarget != null) return;
                if (Directory.Exists(path)) return;
                var output = new JsonArray(entries.Select(entry =>
                {
                    // The sample is deep-cloned because a JsonNode can have only one parent, and
                    // the same Entry sample is reused across writes.
                    var item = new JsonObject { ["offsetMs"] = entry.OffsetMs, ["segment"] = entry.Segment, ["sample"] = entry.Sample.DeepClone() };
                    if (H264Reason(entry.Sample) is { } reason) item["h264_reason"] = reason;
                    return item;
                })
                    .ToArray());
                // The whole file is rewritten on every write with the current window, under
                // schemaVersion 2.
                File.WriteAllText(path, JsJson.Stringify(new JsonObject { ["schemaVersion"] = 2, ["samples"] = output }));
            } catch { } finally { Interlocked.Exchange(ref writing, 0); } });
        };
    }

    /// <summary>Incrementally verify and map macOS capture-readiness markers.</summary>
    public sealed class Reader
    {
        /// <summary>
        /// _generation is queried once per line. A change in its value resets all per-generation
        /// state below.
        /// </summary>
        private readonly Func<long?> _generation; private readonly Action<JsonObject, object> _accept;
        private readonly Action<string>? _captureStage; private readonly Action<string>? _encoderRetirement;
        private readonly Action<string, string>? _codecFallback; private readonly Action<JsonObject>? _profile;
        private readonly Action<string, bool, string?>? _fallbackMemory;
        /// <summary>
        /// _pending holds a partial line across Push calls. _discarded marks a line that overflowed
        /// LineLimit, which is skipped up to its newline.
        /// </summary>
        private readonly StringBuilder _pending = new(); private bool _discarded; private long? _lastGeneration;
        /// <summary>
        /// _stream is a fresh identity object per generation. Window uses it as the segment key, so
        /// each generation's samples get their own segment.
        /// </summary>
        private object? _stream; private readonly HashSet<string> timingSeen = new(StringComparer.Ordinal);
        private string? _lastCursorEvent; private readonly HashSet<string> displaySeen = new(StringComparer.Ordinal);
        /// <summary>
        /// Once-per-generation latches, so each of these diagnostics is reported at most once for a
        /// generation.
        /// </summary>
        private bool softwareEncoderSeen, bitrateStaticSeen, captureFallbackSeen, levelFitSeen;

        public Reader(Func<long?> generation, Action<JsonObject, object> accept, Action<string>? captureStage = null, Action<string>? encoderRetirement = null, Action<string, string>? codecFallback = null, Action<JsonObject>? profile = null, Action<string, bool, string?>? fallbackMemory = null)
        { _generation = generation; _accept = accept; _captureStage = captureStage; _encoderRetirement = encoderRetirement; _codecFallback = codecFallback; _profile = profile; _fallbackMemory = fallbackMemory; }
        /// <summary>
        /// Splits raw bytes at '\n' and feeds each complete line to Line. Text after the last
        /// newline waits for the next chunk.
        /// </summary>
        public void Push(ReadOnlySpan<byte> chunk)
        {
            foreach (var b in chunk)
            {
                // Masking with 127 folds every byte into the ASCII range, so multi-byte characters
                // turn into unrelated ASCII characters rather than being decoded.
                var c = (char)(b & 127);
                if (c == '\n')
                {
                    var line = _pending.ToString(); _pending.Clear();
                    // An overflowed line is dropped entirely. Its tail never reaches Line as if it
                    // were a fresh line.
                    if (!_discarded) Line(line);
                    // The discard state ends at the newline, so the following line is handled
                    // normally.
                    _discarded = false;
                }
                else if (!_discarded)
                { if (_pending.Length >= LineLimit) { _pending.Clear(); _discarded = true; } else _pending.Append(c); }
            }
        }
        private void Line(string line)
        {
            // Retirement and fallback-memory lines carry no generation. They are handled before
            // the generation check and are reported on every match.
            var retiring = EncoderRetire().Match(line);
            if (retiring.Success)
            {
                // Example: "settled=0 in-flight=2 wait-ms=500" gives the marker
                // kernel-native-encoder-retire-unconfirmed, and any parked= form gives
                // kernel-native-encoder-retire-parked.
                var verdict = retiring.Groups[4].Success ? "parked" : retiring.Groups[1].Value == "1" ? "settled" : "unconfirmed";
                try { _captureStage?.Invoke("kernel-native-encoder-retire-" + verdict); } catch { }
                try { _encoderRetirement?.Invoke(line.TrimEnd('\r')); } catch { }
            }
            var fallbackMemory = FallbackMemory().Match(line);
            if (fallbackMemory.Success)
            {
                try
                {
                    _fallbackMemory?.Invoke(fallbackMemory.Groups[1].Value,
                        fallbackMemory.Groups[2].Value == "1",
                        SessionKernelDiagnostics.NativeOrNull(fallbackMemory.Groups[3].Value));
                }
                catch { }
            }
            // On the first line, _lastGeneration is null, so a null generation triggers no reset
            // and _stream stays null.
            var generation = _generation();
            if (generation != _lastGeneration)
            {
                _lastGeneration = generation;
                // A null generation leaves _stream null, which blocks _accept below.
                _stream = generation is null ? null : new object();
                timingSeen.Clear();
                _lastCursorEvent = null;
                displaySeen.Clear();
                softwareEncoderSeen = false;
                bitrateStaticSeen = false;
                captureFallbackSeen = false;
                levelFitSeen = false;
            }
            // The same line is tried as a quality line and as a profile line. Each parser returns
            // null for anything else, so at most one of them matches.
            var sample = Parse(line, generation);
            // Consumer exceptions are swallowed here and in every callback below, so one failing
            // handler cannot stop later markers for the same line.
            if (sample is not null && _stream is not null) try { _accept(sample, _stream); } catch { }
            if (_profile is not null)
            {
                var profileSample = ParseProfile(line, generation);
                if (profileSample is not null) try { _profile(profileSample); } catch { }
            }
            var codecFallback = CodecFallback().Match(line);
            // Codec fallback lines have no generation field. They only need some current
            // generation and are reported on every match without deduplication.
            if (generation is not null && codecFallback.Success)
            {
                var (code, reason) = SessionKernelDiagnostics.CodecFallback(codecFallback.Groups[1].Value);
                try { _codecFallback?.Invoke(code, reason); } catch { }
            }
            var softwareEncoder = EncoderSoftware().Match(line);
            // Exact generation binding: encoder state always adopts a fresh stream
            // generation before its diagnostic. A differing value was superseded.
            if (generation is not null && softwareEncoder.Success && !softwareEncoderSeen &&
                softwareEncoder.Groups[1].Value == generation.Value.ToString(CultureInfo.InvariantCulture))
            {
                // The latch is set before the callback, so a throwing callback is still not
                // retried for this generation.
                softwareEncoderSeen = true;
                var (code, reason) = SessionKernelDiagnostics.EncoderSoftware(softwareEncoder.Groups[2].Value);
                try { _codecFallback?.Invoke(code, reason); } catch { }
            }
            // Formatted once with the invariant culture, so it compares exactly against the
            // regex's digit capture.
            var generationToken = generation?.ToString(CultureInfo.InvariantCulture);
            var bitrateStatic = BitrateStatic().Match(line);
            // This and the next two blocks report a marker only when the line's generation equals
            // the current one, and only once per generation.
            if (generation is not null && bitrateStatic.Success && !bitrateStaticSeen &&
                bitrateStatic.Groups[1].Value == generationToken)
            {
                bitrateStaticSeen = true;
                try { _codecFallback?.Invoke("kernel-native-encoder-bitrate-static",
                    SessionKernelDiagnostics.NativeOrNull(bitrateStatic.Groups[2].Value)); }
                catch { }
            }
            var captureFallback = CaptureFallback().Match(line);
            if (generation is not null && captureFallback.Success && !captureFallbackSeen &&
                captureFallback.Groups[1].Value == generationToken)
            {
                captureFallbackSeen = true;
                try { _codecFallback?.Invoke("kernel-native-capture-fallback",
                    SessionKernelDiagnostics.NativeOrNull(captureFallback.Groups[2].Value)); }
                catch { }
            }
            var levelFit = LevelFit().Match(line);
            if (generation is not null && levelFit.Success && !levelFitSeen &&
                levelFit.Groups[1].Value == generationToken)
            {
                levelFitSeen = true;
                // Level values stay in the profile; this small fixed taxonomy keeps
                // normal History free of resolution or stream-shape selectors.
                try { _codecFallback?.Invoke("kernel-native-level-fit", null); } catch { }
            }
            // Cursor events are deduplicated only against the immediately preceding event. The
            // sequence enabled, disabled, enabled yields three markers, while enabled, enabled
            // yields one.
            var cursor = Cursor().Match(line);
            if (generation is not null && cursor.Success &&
                cursor.Groups[1].Value == generation.Value.ToString(CultureInfo.InvariantCulture) &&
                cursor.Groups[2].Value != _lastCursorEvent)
            {
                _lastCursorEvent = cursor.Groups[2].Value;
                try { _captureStage?.Invoke("kernel-native-cursor-" + _lastCursorEvent); }
                catch { /* best-effort marker */ }
            }
            // Each display event is reported once per generation. HashSet.Add fails on repeats.
            var display = Display().Match(line);
            if (generation is not null && display.Success &&
                display.Groups[1].Value == generation.Value.ToString(CultureInfo.InvariantCulture) &&
                displaySeen.Add(display.Groups[2].Value))
            {
                try { _captureStage?.Invoke("kernel-native-display-" + display.Groups[2].Value); }
                catch { }
            }
            // The event must appear in CaptureStages, monoMs must be at most 120000, and each
            // event is reported once per generation.
            var timing = Timing().Match(line);
            // Cross-host monotonic clocks are not comparable; bound only local numeric sanity.
            if (generation is not null && timing.Success &&
                timing.Groups[1].Value == generation.Value.ToString(CultureInfo.InvariantCulture) &&
                double.Parse(timing.Groups[3].Value, CultureInfo.InvariantCulture) <= 120000 &&
                CaptureStages.TryGetValue(timing.Groups[2].Value, out var stage) &&
                timingSeen.Add(timing.Groups[2].Value))
                try { _captureStage?.Invoke(stage); } catch { /* best-effort marker */ }
        }
    }

    /// <summary>
    /// The three captures are the generation, the event name and monoMs. An optional trailing '\r'
    /// is allowed because Push keeps carriage returns.
    /// </summary>
    [GeneratedRegex(@"^cdk-media timing generation=([0-9]+) event=([a-z-]+) monoMs=([0-9]+)\r?\z")]
    private static partial Regex Timing();

    /// <summary>Exact generation-bound cursor event from the possibly-offline macOS sampler.</summary>
    [GeneratedRegex(@"^cdk-media cursor generation=([0-9]+) event=(enabled|disabled|wgc-fallback|apply-failed)\r?\z")]
    private static partial Regex Cursor();
    /// <summary>
    /// Display events are deduplicated per generation by Reader.
    /// </summary>
    [GeneratedRegex(@"^cdk-media display generation=([0-9]+) event=(woke|on|wake-timeout)\r?\z")]
    private static partial Regex Display();
    /// <summary>Encoder retirement result; legacy lines do not match.</summary>
    [GeneratedRegex(@"^cdk-media encoder-retire (?:settled=([01]) in-flight=([0-9]{1,6}) wait-ms=([0-9]{1,6})|parked=([0-9]{1,6}))\r?\z")]
    private static partial Regex EncoderRetire();
    /// <summary>
    /// Unlike the other marker lines, this one carries no generation, so Reader binds it only to
    /// having some current generation.
    /// </summary>
    [GeneratedRegex(@"^cdk-media codec-fallback hevc=0 width=[0-9]{1,5} height=[0-9]{1,5} fps=[0-9]{1,3} reason=([a-z0-9_.]{1,64})\r?\z")]
    private static partial Regex CodecFallback();
    /// <summary>
    /// Group 1 is the generation and group 2 the reason. Dimensions and fps are checked for shape
    /// but not captured.
    /// </summary>
    [GeneratedRegex(@"^cdk-media encoder-software generation=([0-9]+) width=[0-9]{1,5} height=[0-9]{1,5} fps=[0-9]{1,3} reason=([a-z0-9_.]{1,64})\r?\z")]
    private static partial Regex EncoderSoftware();
    /// <summary>
    /// Group 1 is the generation and group 2 the stage passed on as the reason. The bps and held
    /// values are only checked for shape.
    /// </summary>
    [GeneratedRegex(@"^cdk-media encoder-bitrate-static generation=([0-9]+) stage=([a-z0-9_.]{1,64}) bps=[0-9]{1,10} held=[0-9]{1,10}\r?\z")]
    private static partial Regex BitrateStatic();
    /// <summary>
    /// Only the stage in group 2 is passed on. The dda token is checked for shape but not used.
    /// </summary>
    [GeneratedRegex(@"^cdk-media capture-fallback generation=([0-9]+) stage=([a-z0-9_.]{1,64}) dda=([a-z0-9_.]{1,64})\r?\z")]
    private static partial Regex CaptureFallback();
    /// <summary>
    /// Only the generation is captured. Levels and sizes are checked for shape, but none of them is
    /// forwarded.
    /// </summary>
    [GeneratedRegex(@"^cdk-media level-fit generation=([0-9]+) codec=(?:264|265) level=[0-9]{1,3} from_width=[0-9]{1,5} from_height=[0-9]{1,5} width=[0-9]{1,5} height=[0-9]{1,5}\r?\z")]
    private static partial Regex LevelFit();
    /// <summary>
    /// The groups are kind, the remembered flag and the reason, and they are forwarded in that
    /// order to the fallback-memory callback.
    /// </summary>
    [GeneratedRegex(@"^cdk-media fallback-memory kind=(software-h264|duplication) remembered=([01]) reason=([a-z0-9_.]{1,64})\r?\z")]
    private static partial Regex FallbackMemory();
    /// <summary>Window entry. The sample is the parsed wire object (already fresh).</summary>
    public sealed record Entry(double OffsetMs, int Segment, JsonObject Sample);

    /// <summary>120-sample rolling segmented window, newest last.</summary>
    public sealed class Window(double started)
    {
        /// <summary>
        /// The time base for entry offsets. OffsetMs is the rounded milliseconds since the window
        /// was created.
        /// </summary>
        private double _started = started;
        /// <summary>
        /// Keys are held weakly, so a finished stream's identity object can be collected while its
        /// entries stay in the list.
        /// </summary>
        private readonly ConditionalWeakTable<object, object> streams = new();
        /// <summary>
        /// Segment numbers start at 1 and grow by one for each new stream object seen.
        /// </summary>
        private int nextSegment;
        private readonly List<Entry> entries = [];

        /// <summary>Append one sample; each stream gets its own segment, 120-cap drops oldest.</summary>
        public IReadOnlyList<Entry> Append(double now, JsonObject sample, object stream)
        {
            // The first sample from a new stream object assigns the next segment number, and later
            // samples from it reuse that number.
            if (!streams.TryGetValue(stream, out var segment)) streams.Add(stream, segment = ++nextSegment);
            entries.Add(new Entry(HostJs.Round(now - _started), (int)segment, sample));
            // Once a 121st entry arrives, the oldest is removed, so at most 120 entries remain,
            // ordered oldest to newest.
            if (entries.Count > 120) entries.RemoveAt(0);
            // Returns a copy, so callers can read the result while later Append calls change the
            // list.
            return entries.ToArray();
        }
    }
}
