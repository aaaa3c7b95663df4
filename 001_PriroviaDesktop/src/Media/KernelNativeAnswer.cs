/*
 * Validates an SDP answer and turns its single video section into codec strings. Codecs checks the
 * m-line's payload list, requires one rtpmap per payload and one fmtp per H264 or H265 payload,
 * and maps each of those to an avc1 or hev1 string, throwing with the Invalid message on any
 * deviation. Bitstream maps such a string to a KernelFrameCodec. DisplayCodecSwitchAllowed permits
 * a change only away from an hev1 codec.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Media;

public static class KernelNativeAnswer
{
    public const string Invalid = "kernel-answer-codec-invalid";
    private static readonly int[] H264Levels = [0x0a, 0x0b, 0x0c, 0x0d, 0x14, 0x15, 0x16, 0x1e, 0x1f, 0x20, 0x28, 0x29, 0x2a, 0x32, 0x33, 0x34];
    private static readonly Regex Payload = new("^[0-9]{1,3}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex H264Profile = new("^42e0[0-9a-f]{2}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex HevcLevel = new("^(30|60|63|90|93|120|123|150|153)\\z", RegexOptions.CultureInvariant);
    private static readonly Regex Section = new("(?=^m=)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    private static readonly Regex Lines = new("\\r?\\n", RegexOptions.CultureInvariant);
    private static readonly Regex AvcCodec = new("^avc1\\.[a-fA-F0-9]{6}\\z", RegexOptions.CultureInvariant);
    private static readonly Regex HevcCodec = new("^hev1\\.1\\.6\\.(?:L(?:30|60|63|90|93|120|123|150|153)|H(?:120|123|150|153))\\.B0\\z", RegexOptions.CultureInvariant);

    private static Exception Fail() => new InvalidOperationException(Invalid);

    public static IReadOnlyList<string> Codecs(string sdp, IReadOnlyCollection<int> tiers, string offeredLevel = "42e033")
    {
        if (offeredLevel != "42e033" && offeredLevel != "42e034") throw Fail();
        // Transfer bound: bounding before parse keeps a hostile offer from driving unbounded CPU/alloc work.
        if (sdp is null || !sdp.StartsWith("v=0", StringComparison.Ordinal) || sdp.Length > 96 * 1024 || sdp.Contains('\0')) throw Fail();
        // The lookahead splits just before each line starting with m=, so every section keeps its
        // own m-line; exactly one must be a video section.
        var sections = Section.Split(sdp).Where(section => section.StartsWith("m=video ", StringComparison.Ordinal)).ToArray();
        if (sections.Length != 1) throw Fail();
        var lines = Lines.Split(sections[0]);
        // For "m=video 9 UDP/TLS/RTP/SAVPF 96 97" the port is 9 and the payloads are 96 and 97;
        // port 0 fails, as does an empty, repeated or non-numeric payload, or one above 127.
        var mline = lines[0].Split(' ');
        var payloads = mline.Skip(3).ToArray();
        if (mline.Length < 2 || mline[1] == "0" || payloads.Length == 0 || payloads.Distinct(StringComparer.Ordinal).Count() != payloads.Length || payloads.Any(p => !Payload.IsMatch(p) || int.Parse(p, CultureInfo.InvariantCulture) > 127)) throw Fail();
        var result = new List<string>();
        foreach (var payload in payloads)
        {
            var rtpmaps = lines.Where(line => line.StartsWith("a=rtpmap:" + payload + " ", StringComparison.Ordinal)).ToArray();
            if (rtpmaps.Length != 1) throw Fail();
            var encoding = rtpmaps[0][("a=rtpmap:" + payload + " ").Length..].ToUpperInvariant();
            // The first payload must be H264 or H265; later ones may also be RTX or FLEXFEC-03,
            // which pass but add no codec.
            if (encoding != "H264/90000" && encoding != "H265/90000" && (payload == payloads[0] || encoding != "RTX/90000" && encoding != "FLEXFEC-03/90000")) throw Fail();
            if (encoding is not ("H264/90000" or "H265/90000")) continue;
            var fmtps = lines.Where(line => line.StartsWith("a=fmtp:" + payload + " ", StringComparison.Ordinal)).ToArray();
            if (fmtps.Length != 1) throw Fail();
            // Each entry must be exactly key=value with both sides non-empty, so a value
            // containing = fails, and keys must be unique ignoring case.
            var parameters = fmtps[0][("a=fmtp:" + payload + " ").Length..].Split(';').Select(p => p.Trim().Split('=')).ToArray();
            if (parameters.Any(p => p.Length != 2 || p[0].Length == 0 || p[1].Length == 0) || parameters.Select(p => p[0].ToLowerInvariant()).Distinct(StringComparer.Ordinal).Count() != parameters.Length) throw Fail();
            var values = parameters.ToDictionary(p => p[0].ToLowerInvariant(), p => p[1], StringComparer.Ordinal);
            // Missing keys take the fallback, so an H265 fmtp without them reads as tier 0, level
            // 93, profile 1.
            string Get(string key, string fallback) => values.TryGetValue(key, out var value) ? value : fallback;
            string codec;
            if (encoding == "H264/90000")
            {
                var requested = Get("profile-level-id", "").ToLowerInvariant();
                if (!H264Profile.IsMatch(requested) || Get("packetization-mode", "") != "1" || !H264Levels.Contains(Convert.ToInt32(requested[4..], 16))) throw Fail();
                // Without level asymmetry, the answered level may not exceed the offered one:
                // requested 42e034 against offered 42e033 fails because 0x34 > 0x33. With
                // asymmetry, the offered value is used as is.
                if (Get("level-asymmetry-allowed", "") != "1" && Convert.ToInt32(requested[4..], 16) > Convert.ToInt32(offeredLevel[4..], 16)) throw Fail();
                codec = "avc1." + (Get("level-asymmetry-allowed", "") == "1" ? offeredLevel : requested);
            }
            else
            {
                var tier = Get("tier-flag", "0");
                var level = Get("level-id", "93");
                // The tier must appear in tiers, and tier 1 needs level 120 or more; tier-flag=1
                // with level-id=123 gives hev1.1.6.H123.B0.
                if (Get("profile-id", "1") != "1" || tier is not ("0" or "1") || !tiers.Contains(tier == "1" ? 1 : 0) || !HevcLevel.IsMatch(level) || tier == "1" && int.Parse(level, CultureInfo.InvariantCulture) < 120 || Get("tx-mode", "SRST") != "SRST" || Get("sprop-max-don-diff", "0") != "0") throw Fail();
                codec = "hev1.1.6." + (tier == "1" ? "H" : "L") + level + ".B0";
            }
            // Payloads with identical parameters collapse to one codec; more than four distinct
            // codecs fails, and so does a result with no avc1 entry.
            if (!result.Contains(codec)) result.Add(codec);
            if (result.Count > 4) throw Fail();
        }
        if (!result.Any(codec => codec.StartsWith("avc1.", StringComparison.Ordinal))) throw Fail();
        return result;
    }

    public static bool DisplayCodecSwitchAllowed(string from, string to) =>
        from != to && from.StartsWith("hev1.", StringComparison.Ordinal) &&
            (to.StartsWith("avc1.", StringComparison.Ordinal) || to.StartsWith("hev1.", StringComparison.Ordinal));

    /// <summary>
    /// Any six hex digits after avc1. are accepted, but only the hev1 shapes that Codecs builds;
    /// null or anything else throws.
    /// </summary>
    public static KernelFrameCodec Bitstream(string? codec)
    {
        if (codec is not null && AvcCodec.IsMatch(codec)) return KernelFrameCodec.H264;
        if (codec is not null && HevcCodec.IsMatch(codec)) return KernelFrameCodec.H265;
        throw new InvalidOperationException("kernel-video-codec-invalid");
    }
}
