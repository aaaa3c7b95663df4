/*
 * Extracts a binding tag and epoch carried in SEI messages of H.264 or H.265 data. Parse walks the
 * first 4096 bytes by Annex B start codes. For each SEI NAL unit it removes emulation prevention
 * bytes, walks the SEI messages and decodes each user-data-unregistered message that starts with
 * the expected 16-byte UUID. Each match is built through Identity, which enforces the tag and
 * epoch ranges, and all matches must agree. KernelFrameTransition pairs an optional previous
 * identity with a target.
 */
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Media;

public sealed record KernelFrameIdentity(string BindingTag, long Epoch);

public static class KernelFrameSource {
    const int MaximumInspectionBytes = 4096;
    static readonly byte[] Uuid = "PriroviaFrameSrc001"u8[..16].ToArray();
    /// <summary>
    /// \z anchors at the true end of the string, so unlike $ it does not accept a trailing newline.
    /// </summary>
    static readonly Regex Tag = new("^[a-f0-9]{32}\\z", RegexOptions.CultureInvariant);

    public static KernelFrameIdentity Identity(string bindingTag, long epoch) {
        // Epoch must lie in 1..2^53 − 1, the largest integer a double holds exactly. Invalid input
        // throws here, whereas Parse checks the epoch first and returns null.
        if (bindingTag == null || !Tag.IsMatch(bindingTag) ||
            bindingTag.EndsWith('\n') || epoch < 1 || epoch > 9007199254740991)
            throw new InvalidOperationException("kernel-frame-identity-invalid");
        return new KernelFrameIdentity(bindingTag, epoch);
    }

    public static KernelFrameIdentity? Parse(
        ReadOnlySpan<byte> data,
        KernelFrameCodec codec = KernelFrameCodec.H264
    ) {
        // Only the first 4096 bytes are inspected, so an SEI cut off at that limit has no
        // terminator and makes Parse return null.
        var bytes = data[..Math.Min(data.Length, MaximumInspectionBytes)];
        KernelFrameIdentity? value = null;
        var hevc = codec == KernelFrameCodec.H265;
        for (var offset = 0; offset + 3 < bytes.Length;) {
            var prefix = Start(bytes, offset);
            if (prefix == 0) {
                offset++;
                continue;
            }
            var header = offset + prefix;
            if (header >= bytes.Length) return null;
            var next = header + 1;
            while (next < bytes.Length && Start(bytes, next) == 0) next++;
            // In H.265 the NAL type is the six bits after the forbidden bit, and 39 is prefix SEI.
            // In H.264 it is the five low bits, and 6 is SEI.
            if (hevc ? ((bytes[header] >> 1) & 63) == 39 : (bytes[header] & 31) == 6) {
                // The forbidden zero bit must be clear. For H.265, the layer id bit must be clear
                // and the second header byte must be exactly 1, which means layer id 0 and
                // temporal id plus one equal to 1.
                if ((bytes[header] & 128) != 0 ||
                    (hevc && ((bytes[header] & 1) != 0 || header + 1 >= next || bytes[header + 1] != 1)))
                    return null;
                var rbsp = new List<byte>(next - header);
                var zeros = 0;
                for (var index = header + (hevc ? 2 : 1); index < next; index++) {
                    var current = bytes[index];
                    // After two zero bytes, a 3 is an emulation prevention byte and is dropped.
                    // The byte after it must be 0 to 3, so 00 00 03 04 is rejected.
                    if (zeros >= 2 && current == 3) {
                        if (index + 1 >= next || bytes[index + 1] > 3) return null;
                        zeros = 0;
                        continue;
                    }
                    rbsp.Add(current);
                    zeros = current == 0 ? zeros + 1 : 0;
                }
                var cursor = 0;
                // SEI type and size are coded as runs of 255 plus a final byte: FF FF 10 gives 255
                // + 255 + 16 = 526. Null means the data ended before the final byte.
                int? Extended() {
                    var total = 0;
                    while (cursor < rbsp.Count && rbsp[cursor] == 255) {
                        total += 255;
                        cursor++;
                    }
                    return cursor == rbsp.Count ? null : total + rbsp[cursor++];
                }
                var termination = false;
                while (cursor < rbsp.Count) {
                    // A 0x80 byte where a message would start is the RBSP stop bit, and only zero
                    // bytes may follow it.
                    if (rbsp[cursor] == 128) {
                        for (var current = cursor + 1; current < rbsp.Count; current++)
                            if (rbsp[current] != 0) return null;
                        termination = true;
                        break;
                    }
                    var type = Extended();
                    var length = Extended();
                    if (type == null || length == null || length > rbsp.Count - cursor) return null;
                    if (
                        type == 5 &&
                        length >= Uuid.Length &&
                        Uuid.SequenceEqual(rbsp.GetRange(cursor, Uuid.Length).ToArray())
                    ) {
                        // A matching payload must be 41 bytes: the 16-byte UUID, a version byte
                        // equal to 1, a 16-byte tag written as 32 lowercase hex characters, and an
                        // 8-byte big-endian epoch.
                        if (length != 41 || rbsp[cursor + 16] != 1) return null;
                        var tag = Convert.ToHexStringLower(rbsp.GetRange(cursor + 17, 16).ToArray());
                        ulong epoch = 0;
                        for (var current = cursor + 33; current < cursor + 41; current++)
                            epoch = (epoch << 8) | rbsp[current];
                        if (epoch < 1 || epoch > 9007199254740991) return null;
                        var frameIdentity = Identity(tag, (long)epoch);
                        // Records compare by value, so repeated identical messages pass while a
                        // second, different identity rejects the data.
                        if (value != null && value != frameIdentity) return null;
                        value = frameIdentity;
                    }
                    cursor += length.Value;
                }
                // Every SEI NAL must end with the stop bit; reaching the end of its bytes without
                // one fails the whole parse.
                if (!termination) return null;
            }
            offset = next;
        }
        // Null when no matching message was found.
        return value;
    }

    /// <summary>
    /// Returns the length of a 00 00 01 or 00 00 00 01 start code beginning at at, or 0 if none
    /// starts there.
    /// </summary>
    static int Start(ReadOnlySpan<byte> bytes, int at) {
        if (at + 2 >= bytes.Length || bytes[at] != 0 || bytes[at + 1] != 0) return 0;
        if (bytes[at + 2] == 1) return 3;
        return at + 3 < bytes.Length && bytes[at + 2] == 0 && bytes[at + 3] == 1 ? 4 : 0;
    }
}

/// <summary>
/// Holds the identity being moved to and, when there is one, the identity it replaces.
/// </summary>
public sealed class KernelFrameTransition(
    KernelFrameIdentity? previous,
    KernelFrameIdentity target
) {
    public KernelFrameIdentity? Previous { get; } = previous;
    public KernelFrameIdentity Target { get; } = target;
}
