/*
 * Turns an engine status JSON object into a read-only wrapper. Parse returns null if the key set
 * or any value breaks the rules. Otherwise it builds the wrapper over a deep copy, so later edits
 * to the input cannot change the wrapper. The typed properties all read from that copy.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Session;

/// <summary>Engine-reported network/encoder status. A valid object must have exactly the engine
/// field set and typed values: encoder one of mf-d3d11-h264/videotoolbox; encoderHardware true/false;
/// capture dxgi/wgc/sck; non-negative width/height (safe integers) and non-negative finite
/// encodeMs/sendQueueMs/captureAgeMs; width <= 16384, height <= 16384, latency fields <= 60000 ms.
/// Malformed/oversized status objects are treated as absent.</summary>
public sealed class SessionKernelNetworkStatus
{
    private SessionKernelNetworkStatus(JsonObject value) => Value = value;

    public JsonObject Value { get; }

    public string? Encoder => JsJson.Str(Value["encoder"]);
    public bool? EncoderHardware => JsJson.Bool(Value["encoderHardware"]);
    /// <summary>Capture source: "dxgi", "wgc" or "sck".</summary>
    public string? Capture => Value["capture"] is null ? null : JsJson.JsString(Value["capture"]);
    public double? Width => JsJson.Num(Value["width"]);
    public double? Height => JsJson.Num(Value["height"]);
    public double? EncodeMs => JsJson.Num(Value["encodeMs"]);
    public double? SendQueueMs => JsJson.Num(Value["sendQueueMs"]);
    public double? CaptureAgeMs => JsJson.Num(Value["captureAgeMs"]);

    private static readonly string[] Measurements = ["width", "height", "encodeMs", "sendQueueMs", "captureAgeMs"];

    public static SessionKernelNetworkStatus? Parse(JsonNode? value)
    {
        if (value is not JsonObject o) return null;
        // An ordinal sort joined into one string checks the exact key set in a single comparison.
        // Any missing or extra key changes the text and rejects the object.
        var present = o.Select(static pair => pair.Key).OrderBy(static key => key, StringComparer.Ordinal);
        if (string.Join(",", present) != "capture,captureAgeMs,encodeMs,encoder,encoderHardware,height,sendQueueMs,width") return null;
        // A key that holds JSON null reads as null here, so it passes. Only non-null values must
        // match the vocabulary.
        if (o["encoder"] is not null && JsJson.Str(o["encoder"]) is not ("mf-d3d11-h264" or "videotoolbox")) return null;
        if (o["capture"] is not null && JsJson.JsString(o["capture"]) is not ("dxgi" or "wgc" or "sck")) return null;
        if (o["encoderHardware"] is not null && JsJson.Bool(o["encoderHardware"]) is null) return null;
        foreach (var key in Measurements)
        {
            if (o[key] is null) continue;
            // For example, encodeMs 60000.5 is over the 60000 cap and rejects the whole object.
            var max = key is "width" or "height" ? 16384.0 : 60000.0;
            if (JsJson.Num(o[key]) is not { } number || !double.IsFinite(number) || number < 0 || number > max)
                return null;
            // A width of 1920.5 is within range but fails here as not an integer.
            if (key is "width" or "height" && !JsJson.IsSafeInteger(number)) return null;
        }

        var copy = new JsonObject();
        // Each node is cloned because a JsonNode can belong to only one parent. The copy also
        // fixes the key order.
        foreach (var key in new[] { "encoder", "encoderHardware", "capture", "width", "height", "encodeMs", "sendQueueMs", "captureAgeMs" })
            copy[key] = o[key]?.DeepClone();
        return new SessionKernelNetworkStatus(copy);
    }
}
