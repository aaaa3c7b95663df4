/*
 * Handles the Desktop Sound audio channel: a fixed JSON hello, a JSON sync hint carrying two host
 * delays, and binary Opus packets with a 24-byte big-endian header. ParsePacket and EncodePacket
 * mirror each other's layout: four magic bytes, a 64-bit sequence, a 64-bit capture time, byte 20
 * fixed at 2, a resume flag byte and a 16-bit payload length. A malformed packet throws the one
 * invalid-wire exception, while malformed JSON text yields false or null instead.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Media;

public sealed record DesktopSoundPacket(long Sequence, long CapturedAtMs, bool Resume, byte[] Opus);
public sealed record DesktopSoundFrame(string Kind, byte[]? Opus = null)
{
    public static readonly DesktopSoundFrame Conceal = new("conceal");
    public static readonly DesktopSoundFrame Silence = new("silence");
}
public sealed record DesktopSoundSyncHint(int AudioHostDelayMs, int VideoHostDelayMs);

/// <summary>Exact Desktop Sound media-control and 24-byte Opus packet wire.</summary>
public static class DesktopSoundWire
{
    public const string Label = "prirovia-desktop-sound-v1", Hello = "{\"version\":1,\"type\":\"DesktopSoundHello\",\"codec\":\"opus\",\"sampleRate\":48000,\"channels\":2,\"frameMs\":20}";
    public const int HeaderBytes = 24, MaxPayload = 1000, MaxPacketBytes = 1024, SampleRate = 48000, Channels = 2, Frames = 960, MaxBufferedBytes = 4096;
    public const bool ChannelOrdered = false;
    public const int ChannelMaxRetransmits = 0;
    static readonly byte[] Magic = [0x43, 0x44, 0x53, 0x31];
    static readonly string[] HelloKeys = ["channels", "codec", "frameMs", "sampleRate", "type", "version"], SyncKeys = ["audioHostDelayMs", "type", "version", "videoHostDelayMs"];
    static InvalidOperationException Fail() => new("desktop-sound-wire-invalid");
    static JsonObject? Record(string? text)
    {
        // Text over 256 characters, unparsable text or a non-object value all give null, so
        // callers treat them as a rejected record.
        if (text is null || text.Length > 256) return null;
        try { return JsJson.Parse(text) as JsonObject; } catch { return null; }
    }
    static bool SortedKeys(JsonObject record, string[] expected)
    {
        // Keys are sorted ordinally and compared with an already sorted list, so any extra or
        // missing key rejects the record; HelloKeys and SyncKeys must therefore stay in ordinal
        // order.
        string[] keys = [.. record.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal)];
        return keys.Length == expected.Length && keys.AsSpan().SequenceEqual(expected, StringComparer.Ordinal);
    }
    static bool Is(JsonNode? node, double value) => JsJson.Num(node) == value;
    public static bool IsHello(string? text)
    {
        JsonObject? record = Record(text);
        return record is not null && SortedKeys(record, HelloKeys) && Is(record["version"], 1) && JsJson.Str(record["type"]) == "DesktopSoundHello" &&
            JsJson.Str(record["codec"]) == "opus" && Is(record["sampleRate"], SampleRate) && Is(record["channels"], Channels) && Is(record["frameMs"], 20);
    }
    /// <summary>
    /// The value is read as two unsigned 32-bit halves, high word first; for example, high 1 and
    /// low 5 give 4294967301.
    /// </summary>
    static long SafeInteger(ReadOnlySpan<byte> bytes, int offset)
    {
        uint high = BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]), low = BinaryPrimitives.ReadUInt32BigEndian(bytes[(offset + 4)..]);
        // Capping the high word at 0x1FFFFF keeps the result at or below 2^53-1, the largest
        // integer a JavaScript number holds exactly.
        if (high > 0x1FFFFF) throw Fail();
        return high * 4294967296L + low;
    }
    public static DesktopSoundPacket ParsePacket(byte[]? bytes)
    {
        // A length above 24 guarantees at least one payload byte, and 1024 bounds the whole
        // packet.
        if (bytes is null || bytes.Length <= HeaderBytes || bytes.Length > MaxPacketBytes) throw Fail();
        for (int i = 0; i < Magic.Length; i++) if (bytes[i] != Magic[i]) throw Fail();
        long sequence = SafeInteger(bytes, 4), captured = SafeInteger(bytes, 12);
        // Byte 21 may only be 0 or 1, and the length at offset 22 must equal the bytes after the
        // header; a 124-byte packet needs 100 there.
        if (sequence < 1 || bytes[20] != 2 || (bytes[21] & ~1) != 0 || BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(22)) != bytes.Length - HeaderBytes) throw Fail();
        return new DesktopSoundPacket(sequence, captured, bytes[21] == 1, bytes[HeaderBytes..]);
    }
    public static byte[] EncodePacket(DesktopSoundPacket packet)
    {
        byte[]? payload = packet.Opus;
        if (!JsNumber.IsSafeInteger(packet.Sequence) || packet.Sequence < 1 || !JsNumber.IsSafeInteger(packet.CapturedAtMs) || packet.CapturedAtMs < 0 || payload is null || payload.Length < 1 || payload.Length > MaxPayload) throw Fail();
        byte[] bytes = new byte[HeaderBytes + payload.Length];
        Magic.CopyTo(bytes, 0);
        // Splits each 64-bit value into high and low words, the reverse of SafeInteger: sequence
        // 4294967301 is written as 1 then 5.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), (uint)(packet.Sequence / 4294967296));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), (uint)(packet.Sequence % 4294967296));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), (uint)(packet.CapturedAtMs / 4294967296));
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), (uint)(packet.CapturedAtMs % 4294967296));
        bytes[20] = 2;
        bytes[21] = packet.Resume ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(22), (ushort)payload.Length);
        payload.CopyTo(bytes, HeaderBytes);
        return bytes;
    }
    /// <summary>
    /// A delay counts only if it is an integer from 0 to 1000 inclusive.
    /// </summary>
    internal static bool IsValidDelay(JsonNode? item) => JsJson.Num(item) is { } number && JsJson.IsInteger(number) && number is >= 0 and <= 1000;
    public static DesktopSoundSyncHint? ParseSync(string? text)
    {
        JsonObject? r = Record(text);
        if (r is null) return null;
        if (!SortedKeys(r, SyncKeys) || !Is(r["version"], 1) || JsJson.Str(r["type"]) != "DesktopSoundSync" || !IsValidDelay(r["audioHostDelayMs"]) || !IsValidDelay(r["videoHostDelayMs"])) return null;
        // The int casts cannot lose data, because IsValidDelay already required integers between 0
        // and 1000.
        return new DesktopSoundSyncHint((int)JsJson.Num(r["audioHostDelayMs"])!.Value, (int)JsJson.Num(r["videoHostDelayMs"])!.Value);
    }
}
