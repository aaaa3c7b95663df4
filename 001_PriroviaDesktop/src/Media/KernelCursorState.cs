/*
 * Builds and checks the JSON exchanged to fetch the remote cursor. Request asks for the cursor
 * state after a given state id. Reply answers with the current snapshot and leaves out the shape
 * when the id has not changed since after. Parse accepts a reply only when its key set, version
 * and source match and every shape field lies in range. A shape's PNG must be canonical base64
 * with a header that matches the stated size, and the parsed shape's own Id must equal the reply's
 * stateId.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Pairs a state id with an optional shape. The two shared instances carry no shape, and From takes
/// the id from the shape itself.
/// </summary>
public sealed record KernelCursorSnapshot(
    string StateId,
    KernelCursorShape? Shape) {
    public static readonly KernelCursorSnapshot Hidden = new("hidden", null);
    public static readonly KernelCursorSnapshot Unavailable = new("unavailable", null);
    public bool IsHidden => StateId == "hidden";
    public static KernelCursorSnapshot From(KernelCursorShape shape) {
        return new KernelCursorSnapshot(shape.Id, shape);
    }
}

public static class KernelCursorState {
    public const string Command = "cursor-state";
    public const int MaxPngBytes = 8192;
    public const int MaxDimension = 256;
    public const int SampleMs = 35;
    public const int WaitSamples = 24;

    /// <summary>
    /// Accepts the two sentinel ids, the empty string only when empty is true, and otherwise
    /// exactly 64 characters of lowercase hex, so uppercase hex fails.
    /// </summary>
    public static bool ValidId(string id, bool empty = false) {
        return id is "hidden" or "unavailable" ||
            (empty && id == "") ||
            (id != null && id.Length == 64 && id.All(c =>
                c is >= '0' and <= '9' or >= 'a' and <= 'f'));
    }

    public static JsonObject Request(KernelCommandSource source, string after) {
        return new JsonObject {
            ["type"] = "ViewCommand",
            ["command"] = Command,
            ["sourceId"] = source.SourceId,
            ["sourceEpoch"] = source.SourceEpoch,
            ["after"] = after,
        };
    }

    public static JsonObject Reply(
        KernelCommandSource source,
        string after,
        KernelCursorSnapshot snapshot) {
        // A null shape when the state equals after lets the requester keep the shape it already
        // holds. Parse accepts such a null only in that case or for a sentinel.
        return new JsonObject {
            ["cursorVersion"] = 1,
            ["sourceId"] = source.SourceId,
            ["sourceEpoch"] = source.SourceEpoch,
            ["stateId"] = snapshot.StateId,
            ["shape"] = snapshot.StateId == after
                ? null
                : snapshot.Shape?.Json(),
        };
    }

    /// <summary>
    /// True only when the object has exactly these keys, no more and no fewer, so one extra field
    /// makes the whole reply invalid.
    /// </summary>
    static bool Exact(JsonObject o, params string[] keys) {
        return o.Count == keys.Length && keys.All(o.ContainsKey);
    }

    /// <summary>
    /// Returns an int only when the number is finite, whole and within min..max inclusive. With min
    /// 1 and max 256, 32.0 gives 32, while 32.5, 0 and 300 give null.
    /// </summary>
    static int? Integer(JsonNode n, int min, int max) {
        var number = JsJson.Num(n);
        return number is { } value &&
            double.IsFinite(value) &&
            value >= min && value <= max &&
            value == Math.Truncate(value)
            ? (int)value
            : null;
    }

    /// <summary>
    /// Checks the PNG signature, an IHDR chunk of length 13 whose big-endian width and height equal
    /// the stated size, bit depth 8, colour type 6 (RGBA) and zero compression, filter and
    /// interlace bytes. 33 bytes is the smallest length that holds the signature, chunk header,
    /// IHDR data and CRC.
    /// </summary>
    public static bool PngHeader(byte[] bytes, int width, int height) {
        return bytes.Length is >= 33 and <= MaxPngBytes &&
            bytes.AsSpan(0, 8).SequenceEqual<byte>(
                [137, 80, 78, 71, 13, 10, 26, 10]
            ) &&
            BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(8, 4)) == 13 &&
            bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) &&
            BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16, 4)) == width &&
            BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20, 4)) == height &&
            bytes[24] == 8 &&
            bytes[25] == 6 &&
            bytes[26] == 0 &&
            bytes[27] == 0 &&
            bytes[28] == 0;
    }

    public static KernelCursorSnapshot? Parse(
        JsonObject? value,
        KernelCommandSource source,
        string after) {
        if (
            value == null ||
            !Exact(
                value,
                "cursorVersion",
                "sourceId",
                "sourceEpoch",
                "stateId",
                "shape"
            ) ||
            JsJson.Num(value["cursorVersion"]) != 1 ||
            JsJson.Str(value["sourceId"]) != source.SourceId ||
            JsJson.Num(value["sourceEpoch"]) != source.SourceEpoch ||
            JsJson.Str(value["stateId"]) is not { } stateId ||
            !ValidId(stateId)
        )
            return null;
        // A missing shape is allowed only when the state is unchanged since after or is a
        // sentinel, so a new 64-character id without a shape is rejected.
        if (value["shape"] == null) {
            return stateId == after || stateId is "hidden" or "unavailable"
                ? new KernelCursorSnapshot(stateId, null)
                : null;
        }
        // Sentinel states must not carry a shape.
        if (stateId is "hidden" or "unavailable")
            return null;
        // Hotspot bounds depend on the size already parsed, so a 32×32 cursor allows hotspots
        // 0..31. The base64 cap is ((8192 + 2) / 3) * 4 = 10924 characters in integer math, which
        // is the longest encoding of an 8192-byte image.
        if (
            value["shape"] is not JsonObject shape ||
            !Exact(
                shape,
                "width",
                "height",
                "hotspotX",
                "hotspotY",
                "screenWidth",
                "screenHeight",
                "png"
            ) ||
            Integer(shape["width"]!, 1, MaxDimension) is not { } width ||
            Integer(shape["height"]!, 1, MaxDimension) is not { } height ||
            Integer(shape["hotspotX"]!, 0, width - 1) is not { } hotspotX ||
            Integer(shape["hotspotY"]!, 0, height - 1) is not { } hotspotY ||
            Integer(shape["screenWidth"]!, 1, 65_536) is not { } screenWidth ||
            Integer(shape["screenHeight"]!, 1, 65_536) is not { } screenHeight ||
            JsJson.Str(shape["png"]) is not { } encoded ||
            encoded.Length is <= 0 or > ((MaxPngBytes + 2) / 3) * 4
        )
            return null;
        byte[] bytes;
        try {
            bytes = Convert.FromBase64String(encoded);
        } catch (FormatException) {
            return null;
        }
        // Re-encoding must reproduce the input exactly, which rejects non-canonical base64 such as
        // embedded whitespace, before the header is checked against width and height.
        if (
            Convert.ToBase64String(bytes) != encoded ||
            !PngHeader(bytes, width, height)
        )
            return null;
        var parsed = new KernelCursorShape(
            width,
            height,
            hotspotX,
            hotspotY,
            screenWidth,
            screenHeight,
            bytes
        );
        // The shape built from the decoded fields must report the same Id the reply claimed;
        // otherwise the reply is dropped.
        return parsed.Id == stateId ? new KernelCursorSnapshot(stateId, parsed) : null;
    }
}
