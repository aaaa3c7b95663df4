/*
 * Converts the native helper's stats array into plain dictionaries, accepting a report only if
 * every field is known for its type and well formed. Parse first checks the envelope: at most six
 * objects, each with a known type, a unique id and a timestamp. It then sends each key to the
 * string or number rule taken from the allow-lists. Any violation throws a single
 * NativeMediaException whose Data holds a reason, which Reason reads back.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Validates WebRTC stats reports from the native helper against fixed
/// per-type allow-lists of string and number fields.
/// Candidate addresses may be omitted, but never replaced with "".
/// </summary>
public static class NativeMediaStats
{
    public const string Invalid = "desktop-native-stats-invalid";

    private static readonly Dictionary<string, string[]> Strings = new()
    {
        ["inbound-rtp"] = ["kind", "transportId", "codecId", "decoderImplementation"],
        ["codec"] = ["mimeType"],
        ["transport"] = ["selectedCandidatePairId", "dtlsState", "iceState"],
        ["candidate-pair"] = ["state", "localCandidateId", "remoteCandidateId"],
        ["local-candidate"] = ["candidateType", "protocol", "relayProtocol", "address"],
        ["remote-candidate"] = ["candidateType", "protocol", "relayProtocol", "address"],
    };

    private static readonly Dictionary<string, string[]> Numbers = new()
    {
        ["inbound-rtp"] = ["framesPerSecond", "frameWidth", "frameHeight", "framesDecoded", "totalDecodeTime",
            "jitterBufferDelay", "jitterBufferEmittedCount", "pliCount", "nackCount", "packetsLost",
            "packetsReceived", "bytesReceived", "totalProcessingDelay"],
        ["codec"] = [],
        ["transport"] = ["bytesReceived", "bytesSent"],
        ["candidate-pair"] = ["currentRoundTripTime"],
        ["local-candidate"] = [],
        ["remote-candidate"] = [],
    };

    /// <summary>
    /// Only these keys may hold non-integers. Every other numeric key must be a safe integer, so a
    /// framesPerSecond of 29.97 passes but a frameWidth of 1920.5 fails.
    /// </summary>
    private static readonly HashSet<string> Fractions = ["timestamp", "framesPerSecond", "totalDecodeTime",
        "jitterBufferDelay", "totalProcessingDelay", "currentRoundTripTime"];

    internal static bool Allows(string type, string key, bool number)
    {
        // Consults only the per-type lists, so id, type and timestamp return false here even
        // though Parse accepts them.
        return (number ? Numbers : Strings).TryGetValue(type, out var keys) && keys.Contains(key, StringComparer.Ordinal);
    }

    /// <summary>
    /// Exceptions that carry no reason string are reported as shape.
    /// </summary>
    public static string Reason(Exception error) => error.Data["reason"] as string ?? "shape";

    // Reject the whole sampling tick instead of merging attacker-selected data.
    private static Exception Fail(string reason = "shape")
    {
        return new NativeMediaException(Invalid) { Data = { ["reason"] = reason } };
    }

    // No arbitrary text enters production logs at the IPC boundary.
    private static string Name(string key) => key.Length is > 0 and <= 64 && key.All(char.IsAsciiLetterOrDigit) ? key : "?";

    private static bool Text(JsonNode? value, out string text)
    {
        text = JsonShape.String(value) ?? "";
        var raw = JsonShape.String(value);
        // Accepts only a string of 1 to 256 characters with no control characters and no DEL. An
        // empty string fails, so a blank address is rejected rather than stored.
        return raw is { Length: > 0 and <= 256 } && !raw.Any(c => c < ' ' || c == '\u007f');
    }

    public static IReadOnlyList<IReadOnlyDictionary<string, object?>> Parse(JsonNode? value)
    {
        // More than six reports, or anything other than a JSON array, fails the whole input.
        if (value is not JsonArray reports || reports.Count > 6) throw Fail();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var parsed = new List<IReadOnlyDictionary<string, object?>>();
        foreach (var item in reports)
        {
            if (item is not JsonObject report) throw Fail();
            var type = JsonShape.String(report["type"]);
            // The type must be one of the six keys in Strings. A duplicated id fails the whole
            // input, not just the later report.
            if (type is null || !Strings.ContainsKey(type) || !Text(report["id"], out var id) || !ids.Add(id))
                throw Fail();
            if (!report.ContainsKey("timestamp")) throw Fail();
            var row = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var (key, node) in report)
            {
                if (key is "id" or "type" || Strings[type].Contains(key, StringComparer.Ordinal))
                {
                    if (!Text(node, out var text)) throw Fail();
                    row[key] = text;
                }
                else if (key is "timestamp" || Numbers[type].Contains(key, StringComparer.Ordinal))
                {
                    var number = JsonShape.Number(node);
                    // Numbers must be finite, non-negative and no larger than MaxSafeInteger. The
                    // failure reason names the type and key, such as value inbound-rtp.frameWidth.
                    if (number is not { } real || !double.IsFinite(real) || real < 0 || real > Prirovia.Desktop.Session.JsNumber.MaxSafeInteger ||
                        !(Fractions.Contains(key) || Prirovia.Desktop.Session.JsNumber.IsSafeInteger(real))) throw Fail($"value {type}.{key}");
                    row[key] = real;
                }
                else throw Fail($"unknown {type}.{Name(key)}");
            }
            parsed.Add(row);
        }
        return parsed;
    }
}
