/*
 * Turns periodic WebRTC statistics reports, given as JSON elements, into a snapshot of the active
 * connection: route, protocol, LAN or WAN scope, byte rates, round-trip time, frame rate, loss,
 * codec and decoder. Each Sample call checks the selected transport, candidate pair and
 * candidates, stores a Baseline of cumulative counters, and derives per-interval values from the
 * difference to the previous Baseline. Unavailable clears that state instead. Both first call
 * Accrue, which adds up time spent on a relay route. Snapshot returns the latest result only while
 * it is at most three seconds old, plus elapsed, relay and first-direct times, and the static
 * helpers turn a snapshot into localized text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Session;

/// <summary>
/// started is on the same millisecond clock as every now argument; earlier samples are ignored and
/// elapsed time is measured from it.
/// </summary>
public sealed class ConnectionNetworkStatistics(double started)
{
    /// <summary>
    /// ICE candidate types accepted on both ends of the selected pair; any other type resets the
    /// snapshot.
    /// </summary>
    private static readonly HashSet<string> Candidates = new(StringComparer.Ordinal) { "host", "srflx", "prflx", "relay" };
    /// <summary>
    /// Keys are lowercased codec MIME types; a codec not listed here is reported as no codec.
    /// </summary>
    private static readonly Dictionary<string, string> Codecs = new(StringComparer.Ordinal) { ["video/h264"] = "H.264", ["video/h265"] = "H.265", ["video/hevc"] = "H.265", ["video/av1"] = "AV1", ["video/vp8"] = "VP8", ["video/vp9"] = "VP9" };
    /// <summary>
    /// A decoder name is shown only if it has 1 to 96 characters from this set.
    /// </summary>
    private static readonly Regex DecoderPattern = new("^[A-Za-z0-9_ .()/+-]{1,96}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex V4Part = new("^[0-9]{1,3}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex V6Text = new("^[0-9a-fA-F:.]+\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches IPv6 unique local (fc00::/7) and link-local (fe80::/10) prefixes by their leading
    /// hex digits.
    /// </summary>
    private static readonly Regex PrivateV6 = new("^(f[cd][0-9a-f]{2}:|fe[89ab][0-9a-f]:)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Cumulative counters from one accepted sample; the next sample subtracts them to get
    /// per-interval values.
    /// </summary>
    private sealed record Baseline(double At, string? Pair, string? Transport, double? Received, double? Sent, string? Video, double? Frames, double? Packets, double? Lost, double? Processing, double? VideoBytes = null);
    /// <summary>
    /// Time of the last accepted Sample or Unavailable call; later calls must not go back before
    /// it.
    /// </summary>
    private double? lastAt;
    /// <summary>
    /// Milliseconds committed to relay routes by Accrue.
    /// </summary>
    private double relay;
    /// <summary>
    /// Milliseconds from start to the first direct sample; set once and never cleared.
    /// </summary>
    private double? first;
    /// <summary>
    /// Null after a reset, so the following sample yields no rates.
    /// </summary>
    private Baseline? baseline;
    private ConnectionNetworkSnapshot latest = new();

    private static JsonElement? Get(JsonElement? stat, string name) { return stat is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty(name, out var v) ? v : null; }
    private static string? Str(JsonElement? value) { return value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null; }
    private static bool Is(JsonElement? value, string text) { return Str(value) == text; }
    /// <summary>
    /// Converts a value as JavaScript String() would, so id lookups and type checks treat numbers,
    /// arrays and a missing value ("undefined") the same way.
    /// </summary>
    private static string JsString(JsonElement? value)
    {
        if (value is null) return "undefined";
        return value.Value.ValueKind switch
        {
            JsonValueKind.String => value.Value.GetString()!,
            JsonValueKind.Null => "null",
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => JsNumber.ToString(value.Value.GetDouble()),
            JsonValueKind.Array => string.Join(",", value.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Null ? "" : JsString(e))),
            _ => "[object Object]"
        };
    }
    /// <summary>
    /// Accepts only finite, non-negative numbers up to 2^53−1; anything else becomes null.
    /// </summary>
    private static double? Number(JsonElement? value) { return value is { ValueKind: JsonValueKind.Number } v && double.IsFinite(v.GetDouble()) && v.GetDouble() >= 0 && v.GetDouble() <= 9007199254740991 ? v.GetDouble() : null; }
    private static double? Number(double? value) { return value is double v && double.IsFinite(v) && v >= 0 && v <= 9007199254740991 ? v : null; }
    /// <summary>
    /// Counters must also pass JsNumber.IsSafeInteger, so a fractional count is dropped.
    /// </summary>
    private static double? Count(JsonElement? value) { return value is { ValueKind: JsonValueKind.Number } v && JsNumber.IsSafeInteger(v.GetDouble()) ? Number(value) : null; }
    private static string? Address(JsonElement? stat)
    {
        // An explicit JSON null in address falls back to ip, as an absent address does.
        var value = Get(stat, "address") is { ValueKind: not JsonValueKind.Null } a ? a : Get(stat, "ip");
        if (Str(value) is not { } text) return null;
        var v4 = text.Split('.');
        if (!(v4.Length == 4 && v4.All(p => V4Part.IsMatch(p) && !(int.Parse(p, CultureInfo.InvariantCulture) > 255))))
            if (!text.Contains(':') || text.Length > 45 || !V6Text.IsMatch(text)) return null;
        return text;
    }
    /// <summary>
    /// IPv6 is judged by PrivateV6 alone, IPv4 by its first two octets: 10/8, 172.16–172.31,
    /// 192.168/16 and 169.254/16.
    /// </summary>
    private static bool PrivateAddress(string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        if (value.Contains(':')) return PrivateV6.IsMatch(value);
        var p = value.Split('.');
        // A missing or non-numeric octet becomes NaN, which fails every comparison below.
        var a = p.Length > 0 ? JsToNumber(p[0]) : double.NaN;
        var b = p.Length > 1 ? JsToNumber(p[1]) : double.NaN;
        return a == 10 || (a == 172 && b >= 16 && b <= 31) || (a == 192 && b == 168) || (a == 169 && b == 254);
    }
    // JavaScript Number() difference for candidate IPv4 octets: decimal text only.
    private static double JsToNumber(string text)
    {
        var trimmed = text.Trim();
        // Blank text gives 0, as JavaScript Number("") does.
        if (trimmed.Length == 0) return 0;
        var numeric = trimmed.All(c => c is >= '0' and <= '9');
        return numeric ? double.Parse(trimmed, CultureInfo.InvariantCulture) : double.NaN;
    }
    /// <summary>
    /// Returns LAN when both ends are host candidates on private addresses, or when
    /// MediaLanCeiling.PairScope says LAN. Returns WAN when a reflexive candidate is involved, both
    /// addresses are known and at least one is public. Otherwise returns null.
    /// </summary>
    public static string? NetworkScope(string? localType, string? remoteType, string? local = null, string? remote = null)
    {
        if (localType == "host" && remoteType == "host" && PrivateAddress(local) && PrivateAddress(remote)) return "lan";
        if (MediaLanCeiling.PairScope(localType, local, remoteType, remote) == "lan") return "lan";
        if ((localType is "srflx" or "prflx" || remoteType is "srflx" or "prflx") && !string.IsNullOrEmpty(local) && !string.IsNullOrEmpty(remote) && (!PrivateAddress(local) || !PrivateAddress(remote))) return "wan";
        return null;
    }
    /// <summary>
    /// Keeps objects that have a string id and type. Reading stops at 513 kept records so an
    /// oversized report is detected early; more than 512 yields an empty list, which makes Sample
    /// reset.
    /// </summary>
    private static List<JsonElement> Records(IEnumerable<JsonElement>? report)
    {
        var records = new List<JsonElement>();
        if (report is null) return records;
        foreach (var entry in report)
        {
            if (records.Count >= 513) break;
            if (entry.ValueKind == JsonValueKind.Object && Str(Get(entry, "id")) is not null && Str(Get(entry, "type")) is not null) records.Add(entry);
        }
        return records.Count <= 512 ? records : [];
    }
    /// <summary>
    /// Call with increasing now values; each accepted call replaces the snapshot and the baseline.
    /// </summary>
    public void Sample(IEnumerable<JsonElement>? report, double now, bool connected, NetworkPresentation? presentation = null)
    {
        // Non-finite times, times before start, and times not after the last one are ignored
        // without accruing relay time.
        if (!double.IsFinite(now) || now < started || lastAt is { } && now <= lastAt.Value) return;
        // Accrue runs before latest is replaced, so the elapsed gap is charged to the previous
        // sample's route.
        Accrue(now);
        var records = Records(report);
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // A later record with the same id replaces an earlier one.
        foreach (var e in records) byId[Str(Get(e, "id"))!] = e;
        JsonElement? Ref(JsonElement? key) { return byId.TryGetValue(JsString(key), out var value) ? value : null; }
        // Exactly one transport must name a selected pair; none or several leave transport null
        // and force a reset.
        var selected = records.Where(s => Is(Get(s, "type"), "transport") && Str(Get(s, "selectedCandidatePairId")) is not null).ToList();
        var transport = selected.Count == 1 ? selected[0] : (JsonElement?)null;
        var pair = Ref(Get(transport, "selectedCandidatePairId"));
        var local = Ref(Get(pair, "localCandidateId"));
        var remote = Ref(Get(pair, "remoteCandidateId"));
        var dtls = Get(transport, "dtlsState");
        // Any failed check clears the snapshot and the baseline. dtlsState may be absent, but if
        // present it must be connected.
        if (!connected || transport is null || !Is(Get(pair, "type"), "candidate-pair") || !Is(Get(pair, "state"), "succeeded") || dtls is not null && !Is(dtls, "connected") || !Is(Get(local, "type"), "local-candidate") || !Is(Get(remote, "type"), "remote-candidate") || !Candidates.Contains(JsString(Get(local, "candidateType"))) || !Candidates.Contains(JsString(Get(remote, "candidateType"))))
        {
            latest = new();
            baseline = null;
            return;
        }
        var localType = Str(Get(local, "candidateType"))!;
        var remoteType = Str(Get(remote, "candidateType"))!;
        var route = localType == "relay" || remoteType == "relay" ? "relay" : "direct";
        // Relay routes report the local relayProtocol only when the local end is the relay. Direct
        // routes report a protocol only when both candidates agree on udp or tcp.
        var protocol = route == "relay" ? Str(Get(local, "relayProtocol")) is var id && localType == "relay" && id is "udp" or "tcp" or "tls" ? id : null : Str(Get(local, "protocol")) is var p && p is "udp" or "tcp" && p == Str(Get(remote, "protocol")) ? p : null;
        var transportId = Str(Get(transport, "id"));
        // Video values count only if exactly one inbound video stream is on this transport.
        var inbound = records.Where(s => Is(Get(s, "type"), "inbound-rtp") && Is(Get(s, "kind"), "video") && Is(Get(s, "transportId"), transportId)).ToList();
        var video = inbound.Count == 1 ? inbound[0] : (JsonElement?)null;
        var current = new Baseline(now, Str(Get(pair, "id")), transportId, Count(Get(transport, "bytesReceived")), Count(Get(transport, "bytesSent")), Str(Get(video, "id")), Count(Get(video, "framesDecoded")), Count(Get(video, "packetsReceived")), Count(Get(video, "packetsLost")), Number(Get(video, "totalProcessingDelay")), Count(Get(video, "bytesReceived")));
        var before = baseline;
        baseline = current;
        // Times are milliseconds, so 2500 after 1500 gives 1.0 seconds.
        var seconds = before is not null ? (now - before.At) / 1000.0 : 0;
        // Deltas are trusted only for the same pair and transport and a gap of 0.1 to 3 seconds.
        var same = before is not null && before.Pair == current.Pair && before.Transport == current.Transport && seconds is >= 0.1 and <= 3;
        // A counter that went down gives null. The local Rate below hides the static Rate
        // formatter inside this method. For example, bytesReceived of 1,000,000 and then 1,250,000
        // over 1.0 s gives 250,000 bytes per second.
        double? Delta(double? a, double? b) { return same && a is double x && b is double y && x >= y ? x - y : null; }
        double? Rate(double? a, double? b) { return Delta(a, b) is double v ? v / seconds : null; }

        // Video deltas also require the same inbound stream id in both samples.
        var age = same && current.Video is { } && before!.Video == current.Video;
        var frames = age ? Delta(current.Frames, before!.Frames) : null;
        var packets = age ? Delta(current.Packets, before!.Packets) : null;
        var lost = age ? Delta(current.Lost, before!.Lost) : null;
        var processing = age ? Delta(current.Processing, before!.Processing) : null;
        var videoBytes = age ? Delta(current.VideoBytes, before!.VideoBytes) : null;
        // A valid presentation frame rate wins over decoded frames per second, and either is
        // dropped above 240.
        var measuredFps = Number(presentation?.Fps);
        var fps = measuredFps ?? (frames is { } ? frames.Value / seconds : null);
        var decode = Ref(Get(video, "codecId"));
        var codec = Str(Get(decode, "mimeType"));
        var decoder = presentation?.Decoder ?? Str(Get(video, "decoderImplementation"));
        var localAddress = Address(local);
        var remoteAddress = Address(remote);
        // Only the first direct sample sets this.
        if (route == "direct" && first is null) first = now - started;
        // Loss is lost over expected packets, so 990 received and 10 lost give 1%. VideoKbps turns
        // 125,000 bytes in 1.0 s into 1000. RTT arrives in seconds and is stored in milliseconds.
        // A processing delta of 0.5 s over 30 frames gives about 16.7 ms.
        latest = new()
        {
            Route = route,
            Protocol = protocol,
            Scope = route == "direct" ? NetworkScope(localType, remoteType, localAddress, remoteAddress) : null,
            Download = Rate(current.Received, before?.Received),
            Upload = Rate(current.Sent, before?.Sent),
            Rtt = Number(Get(pair, "currentRoundTripTime")) is { } rtt ? rtt * 1000 : null,
            Fps = fps is <= 240 ? fps : null,
            Loss = packets is { } && lost is { } && packets + lost > 0 ? lost * 100 / (packets + lost) : null,
            Codec = Is(Get(decode, "type"), "codec") && codec is not null && Codecs.TryGetValue(codec.ToLowerInvariant(), out var name) ? name : null,
            Decoder = decoder is not null && DecoderPattern.IsMatch(decoder) ? decoder : null,
            LocalAddress = localAddress,
            RemoteAddress = remoteAddress,
            LocalRelay = localType == "relay",
            RemoteRelay = remoteType == "relay",
            ReceiveToDrawMedian = presentation?.ReceiveToDrawMedian,
            LocalType = localType,
            RemoteType = remoteType,
            VideoKbps = videoBytes is { } ? videoBytes.Value * 8 / seconds / 1000 : null,
            VideoPackets = packets,
            VideoLost = lost,
            // Native presentation timing supersedes W3C WebRTC processing time.
            ReceiveProcessingMs = Number(presentation?.ReceiveProcessingMs) ?? (processing is { } && frames is > 0 ? processing.Value * 1000 / frames.Value : null)
        };
    }
    public void Unavailable(double now)
    {
        // Unlike Sample, a call at exactly the last time is accepted.
        if (!double.IsFinite(now) || now < started || lastAt is { } && now < lastAt.Value) return;
        Accrue(now);
        latest = new();
        baseline = null;
    }
    private void Accrue(double now)
    {
        // Each gap adds at most 3000 ms, so a long pause between samples is not all counted as
        // relay time.
        if (lastAt is { } && latest.Route == "relay") relay += Math.Min(3000, Math.Max(0, now - lastAt.Value));
        lastAt = now;
    }
    /// <summary>
    /// Changes no state: the ongoing relay gap is added only to the returned copy.
    /// </summary>
    public ConnectionNetworkSnapshot Snapshot(double now)
    {
        var age = lastAt is null ? double.PositiveInfinity : now - lastAt.Value;
        // Stale or future data shows an empty snapshot, but the durations are still filled in.
        var fresh = age >= 0 && age <= 3000;
        // For example, 5000 ms committed with the last relay sample 1200 ms ago gives 6200.
        var relayNow = relay + (latest.Route == "relay" ? Math.Min(3000, Math.Max(0, age)) : 0);
        return (fresh ? latest : new ConnectionNetworkSnapshot()) with { ElapsedMs = Math.Max(0, now - started), RelayMs = relayNow, FirstP2PMs = first };
    }
    /// <summary>
    /// A null or unknown route reads as detecting. A direct LAN route over udp gives the LAN prefix
    /// followed by "UDP P2P".
    /// </summary>
    public static string RouteLabel(ConnectionNetworkSnapshot? s)
    {
        if (s?.Route == "relay") return s.Protocol is null ? UiL10n.Text("network.relay") : UiL10n.Format("network.relay_protocol", s.Protocol.ToUpperInvariant());
        if (s?.Route != "direct") return UiL10n.Text("network.detecting");
        return (s.Scope == "lan" ? UiL10n.Text("network.lan_prefix") : s.Scope == "wan" ? UiL10n.Text("network.internet_prefix") : "") + (s.Protocol is not null ? s.Protocol.ToUpperInvariant() + " " : "") + "P2P";
    }
    public static string Duration(double? ms)
    {
        if (ms is not double value || !double.IsFinite(value)) return UiL10n.Text("network.unmeasured");
        // 3,725,000 ms gives 3725 s and "01:02:05". Negative values show as zero, and hours are
        // not limited to two digits.
        var seconds = Math.Floor(Math.Max(0, value) / 1000);
        return string.Join(":", new[] { Math.Floor(seconds / 3600), Math.Floor(seconds / 60) % 60, seconds % 60 }.Select(v => JsNumber.ToString(v).PadLeft(2, '0')));
    }
    public static string CompactDuration(double? ms)
    {
        var value = Duration(ms);
        // Under an hour only the last five characters remain, so "00:02:05" becomes "02:05".
        return ms is double v && double.IsFinite(v) && v < 3600000 ? value[^5..] : value;
    }
    public static string Rate(double? value)
    {
        var v = value;
        // Input is bytes per second: 1,500,000 shows as "1.50 MB/s" and 250,000 as "250.0 KB/s".
        return v is double d && d >= 1000000 ? JsNumber.ToFixed(d / 1000000, 2) + " MB/s" : v is double x ? JsNumber.ToFixed(x / 1000, 1) + " KB/s" : UiL10n.Text("network.unmeasured");
    }
    /// <summary>
    /// Seven label and value rows for display; missing values show the unmeasured text.
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> Rows(ConnectionNetworkSnapshot? s)
    {
        return
        [
            (UiL10n.Text("network.rates"), Rate(s?.Download) + " / " + Rate(s?.Upload)),
            (UiL10n.Text("network.rtt"), s?.Rtt is double a ? JsNumber.ToString(JsNumber.Round(a)) + " ms" : UiL10n.Text("network.unmeasured")),
            (UiL10n.Text("network.fps_loss"), (s?.Fps is double b ? UiL10n.Format("network.fps_value", JsNumber.ToString(JsNumber.Round(b))) : UiL10n.Text("network.unmeasured")) + " / " + (s?.Loss is double c ? JsNumber.ToFixed(c, 1) + "%" : UiL10n.Text("network.unmeasured"))),
            (UiL10n.Text("network.duration"), Duration(s?.ElapsedMs)),
            (UiL10n.Text("network.relay_duration"), Duration(s?.RelayMs)),
            (UiL10n.Text("network.first_direct"), s?.FirstP2PMs is double d ? Duration(d) : UiL10n.Text("network.no_direct_yet")),
            (UiL10n.Text("network.codec"), s?.Codec ?? UiL10n.Text("network.unmeasured"))
        ];
    }
}
