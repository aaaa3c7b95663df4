using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Session;

namespace Prirovia.Desktop.Session;

/// <summary>The one network status both the pre-session dialog's hidden panel and
/// the header badge speak.
///
/// Every row is measured, nothing is decorative. No loss figure → no loss row. Width
/// is never forged: the pre-dial dialog has no session, so its resolution is the
/// host panel's actual video size when one exists, otherwise the row is omitted.
/// Both routes feed the same renderings below.</summary>
public static partial class UserNetworkStatus
{
    /// <summary>Column width of the compact labels in the header badge.</summary>
    public const int CompactLabelWidth = 6;

    // Compact diagnostics labels are fixed capability terms, not shortened
    // Chinese prose, so Chinese, English, and mixed views stay readable.
    public const string CompactDuration = "TIME";
    public const string CompactRoute = "LINK";
    public const string CompactFps = "FPS";
    public const string CompactRate = "RATE";
    public const string CompactLatency = "RTT";
    public const string CompactFrameLatency = "FRAME";
    public const string CompactLoss = "LOSS";
    public const string CompactResolution = "RES";
    public const string CompactCodec = "CODEC";
    public const string CompactNetworkType = "NET";

    public static string DurationLabel => UiL10n.Text("network.duration");
    public static string RouteLabel => UiL10n.Text("network.connection_type");
    /// <summary>
    /// The frame-rate label stays the compact term in every language.
    /// </summary>
    public static string FpsLabel => CompactFps;
    public static string RateLabel => UiL10n.Text("network.speed");
    public static string LatencyLabel => UiL10n.Text("network.latency");
    public static string FrameLatencyLabel => UiL10n.Text("network.frame_latency");
    public static string LossLabel => UiL10n.Text("network.loss");
    public static string ResolutionLabel => UiL10n.Text("network.resolution");
    public static string CodecLabel => UiL10n.Text("network.codec");
    public static string NetworkTypeLabel => UiL10n.Text("network.type");
    public static string Direct => UiL10n.Text("network.direct");
    public static string LanDirect => UiL10n.Text("network.lan_direct");
    public static string Relay => UiL10n.Text("network.relay");
    public static string WiFi => "Wi-Fi";
    public static string Wired => UiL10n.Text("network.wired");
    public static string Cellular => UiL10n.Text("network.cellular");
    static readonly object TypeLock = new();
    /// <summary>
    /// Caches an interface type under a generation number, guarded by TypeLock.
    /// </summary>
    static (long Generation, NetworkInterfaceType? Type)? cachedType;

    [DllImport("iphlpapi.dll")]
    static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

    /// Relay routes use the caller's label when one is given.
    public static string? Route(string? route, string? scope, string? relayLabel = null)
    {
        return route switch
        {
            "direct" => scope == "lan" ? LanDirect : Direct,
            "relay" when !string.IsNullOrWhiteSpace(relayLabel) => relayLabel.Trim(),
            "relay" => Relay,
            _ => null,
        };
    }

    public static string? SessionDuration(double? elapsedMs)
    {
        var elapsed = Measured(elapsedMs);
        // Under one second no duration is shown, so a session that has just started gets no TIME
        // row.
        if (elapsed is null or < 1000) return null;
        return ConnectionNetworkStatistics.Duration(elapsed.Value);
    }

    public static string? Fps(double? fps)
    {
        var value = Measured(fps);
        // Frame rates above 240 are treated as implausible and omitted.
        if (value is null or > 240) return null;
        return Whole(value.Value);
    }

    public static string? Rate(double? bytesPerSecond)
    {
        var bytes = Measured(bytesPerSecond);
        if (bytes is null) return null;
        return ConnectionNetworkStatistics.Rate(bytes.Value);
    }

    public static string? Latency(double? rttMs)
    {
        var rtt = Measured(rttMs);
        if (rtt is null) return null;
        return Whole(rtt.Value) + " ms";
    }

    /// The receive-to-draw median label when given, else the processing time.
    public static string? FrameLatency(string? medianLabel, double? processingMs)
    {
        if (string.IsNullOrWhiteSpace(medianLabel))
        {
            var fallback = Measured(processingMs);
            // Processing times above ten seconds are treated as implausible and omitted; a
            // non-blank median label is passed through as given, with no bound or trim.
            if (fallback is null or > 10000) return null;
            return Whole(fallback.Value) + " ms";
        }

        return medianLabel;
    }

    public static string? Loss(double? lossPercent)
    {
        var loss = Measured(lossPercent);
        // Loss is a percentage, so values above 100 are omitted; one decimal place with an
        // invariant point, e.g. 2.345 gives "2.3%".
        if (loss is null or > 100) return null;
        return loss.Value.ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    public static string? Resolution(double? width, double? height)
    {
        var measuredWidth = Measured(width);
        var measuredHeight = Measured(height);
        // Either side below one pixel drops the row, so a zero-sized panel yields no resolution.
        if (measuredWidth is null or < 1 || measuredHeight is null or < 1) return null;
        return Whole(measuredWidth.Value) + "×" + Whole(measuredHeight.Value);
    }

    public static string? Codec(string? decoded, string? applied)
    {
        if (!string.IsNullOrWhiteSpace(decoded)) return decoded.Trim();
        // A decoder-reported codec wins; the applied setting is used only for the two known names
        // and anything else gives no codec.
        return applied switch { "h264" => "H.264", "h265" => "H.265", _ => null };
    }

    public static (string Label, string Value)? PictureRow(string? resolution, string? codec)
    {
        if (resolution is null && codec is null) return null;
        return resolution is null ? (CodecLabel, codec!) : (ResolutionLabel, codec is null ? resolution : resolution + " · " + codec);
    }

    /// Every row in a stable order; unmeasured rows are absent, never "--".
    public static IReadOnlyList<(string Label, string Value)> Rows(
        ConnectionNetworkSnapshot? s,
        SessionKernelNetworkStatus? host,
        string? networkType,
        string? relayLabel = null,
        SessionMediaPanel? media = null,
        string? appliedCodec = null)
    {
        var rows = new List<(string, string)>();
        // Policy rows such as the frame-rate limit and bitrate cap sit beside their measured
        // counterparts and, like every row, appear only when the media panel supplies a value.
        var their = MediaPolicyCopy.Current;
        void add((string Label, string? Value) row)
        {
            // Null values are skipped here, which is what keeps unmeasured rows out of the list.
            if (row.Value is not null) rows.Add((row.Label, row.Value));
        }

        // Duration is elapsed session time, not a throughput metric: it comes first.
        add((DurationLabel, SessionDuration(s?.ElapsedMs)));
        add((RouteLabel, Route(s?.Route, s?.Scope, relayLabel)));
        add((FpsLabel, Fps(s?.Fps)));
        add((their.FpsRow, media?.FpsLimit));
        add((RateLabel, Rate(s?.Download)));
        add((their.BitrateCapRow, media?.BitrateCap));
        add((LatencyLabel, Latency(s?.Rtt)));
        add((FrameLatencyLabel, FrameLatency(s?.ReceiveToDrawMedian, s?.ReceiveProcessingMs)));
        add((LossLabel, Loss(s?.Loss)));
        // The media panel's size wins over the kernel's whenever it reports a width.
        var (width, height) = media?.Width is { } mediaWidth
            ? (mediaWidth, media.Height)
            : (host?.Width, host?.Height);
        // Resolution and codec share one row: with both it reads "1920×1080 · H.264" under the
        // resolution label, with only a codec it moves to the codec label, and with neither no row
        // is added.
        if (PictureRow(Resolution(width, height),
            Codec(s?.Codec, media?.Codec ?? appliedCodec)) is { } picture) rows.Add(picture);
        add((NetworkTypeLabel, string.IsNullOrWhiteSpace(networkType) ? null : networkType));
        return rows;
    }

    /// The header badge's rows, in its fixed compact vocabulary.
    public static IReadOnlyList<(string Label, string Value)> CompactRows(
        ConnectionNetworkSnapshot? s,
        SessionKernelNetworkStatus? host,
        string? networkType,
        string? appliedCodec = null)
    {
        var rows = new List<(string, string)>();
        void add((string Label, string? Value) row)
        {
            if (row.Value is not null) rows.Add((row.Label, row.Value));
        }

        add((CompactDuration, SessionDuration(s?.ElapsedMs)));
        add((CompactRoute, CompactRouteValue(s?.Route, s?.Scope)));
        add((CompactFps, Fps(s?.Fps)));
        add((CompactRate, Rate(s?.Download)));
        add((CompactLatency, Latency(s?.Rtt)));
        // Median of recent receive-to-draw times, else the processing time.
        add((CompactFrameLatency, FrameLatency(s?.ReceiveToDrawMedian, s?.ReceiveProcessingMs)));
        add((CompactLoss, Loss(s?.Loss)));
        var resolution = Resolution(host?.Width, host?.Height);
        var codec = Codec(s?.Codec, appliedCodec);
        // An H.264 encoder reason, when known, follows the codec name.
        if (codec == "H.264" && s?.H264Reason is { } compactReason) codec = codec + " " + compactReason;
        // With a resolution the codec rides on the RES row, separated by a space, e.g. "1920×1080
        // H.264"; without one it stands alone under CODEC.
        if (resolution is not null) add((CompactResolution, codec is null ? resolution : resolution + " " + codec));
        else add((CompactCodec, codec));
        // Only known technologies get a compact name; anything else is left out.
        add((CompactNetworkType, CompactNetworkTypeValue(networkType)));
        return rows;
    }

    /// <summary>
    /// Pads the label to six columns so values line up in the badge, e.g. "RTT" + "42 ms" gives
    /// "RTT   42 ms"; labels of six characters or more are not truncated and butt against the
    /// value.
    /// </summary>
    public static string CompactLine(string label, string value) => label.PadRight(CompactLabelWidth) + value;

    public static string? CompactRouteValue(string? route, string? scope)
    {
        return route switch
        {
            "direct" => scope == "lan" ? "LAN" : "P2P",
            "relay" => "RELAY",
            _ => null,
        };
    }

    /// CONSTRAINT: the compact badge is single-line and thus narrower than the
    /// regular dialog — but never an INVENTED vocabulary. Unknown measured
    /// networkType (e.g. VPN) is skipped, not guessed.
    public static string? CompactNetworkTypeValue(string? networkType)
    {
        var value = networkType?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        // Wi-Fi is one literal in every language, so a single comparison covers it.
        if (value == WiFi) return "Wi-Fi";
        // Matches the current localized label as well as fixed Chinese and English spellings, so a
        // type string produced under another UI language still maps to the same compact name.
        if (value == Wired || value is "有线" or "Ethernet" or "ETH") return "ETH";
        if (value == Cellular || value is "移动数据" or "Cellular" or "CELL") return "CELL";
        return null;
    }

    /// The header badge: `CompactRows` rendered line by line in the fixed
    /// `CompactLine` layout; null when nothing was measured.
    public static IReadOnlyList<string>? Badge(
        ConnectionNetworkSnapshot? s,
        SessionKernelNetworkStatus? host,
        string? networkType,
        string? appliedCodec = null)
    {
        IReadOnlyList<(string Label, string Value)> rows =
            CompactRows(s, host, networkType, appliedCodec);
        // An empty row set gives null instead of an empty list, so callers can hide the badge
        // entirely.
        return rows.Count == 0 ? null : rows.Select(row => CompactLine(row.Label, row.Value)).ToList();
    }

    /// <summary>
    /// Every Ethernet variant maps to the wired label; interface types not listed here yield null
    /// and so no network row.
    /// </summary>
    public static string? NetworkType(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Wireless80211 => WiFi,
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => Wired,
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => Cellular,
        _ => null,
    };

    static long networkGeneration;

    static UserNetworkStatus() =>
        NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref networkGeneration);

    /// <summary>
    /// The type of the interface holding the default route, cached until the machine's addresses
    /// change; null when there is none or the route table cannot be read.
    /// </summary>
    public static NetworkInterfaceType? CurrentInterfaceType()
    {
        var generation = Interlocked.Read(ref networkGeneration);
        lock (TypeLock)
        {
            if (cachedType is { } cached && cached.Generation == generation) return cached.Type;
        }
        NetworkInterfaceType? type = null;
        try
        {
            if (GetBestInterface(0, out var index) == 0)
                type = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(item => item.GetIPProperties().GetIPv4Properties()?.Index == index)?.NetworkInterfaceType;
        }
        catch { }
        lock (TypeLock) cachedType = (generation, type);
        return type;
    }

    /// The machine's interface the OS actually routes us out through right now.
    public static string? CurrentNetworkType()
    {
        var type = CurrentInterfaceType();
        if (type is null) return null;
        return NetworkType(type.Value);
    }

    /// <summary>
    /// Keeps only finite, non-negative values; null, NaN, infinities and negatives all become null,
    /// so every row built on this is dropped rather than shown as a bogus figure.
    /// </summary>
    static double? Measured(double? value) => value is >= 0 && double.IsFinite(value.Value) ? value : null;

    // Whole numbers, halves rounded away from zero.
    static string Whole(double value) => Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

}
