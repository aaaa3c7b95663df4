/*
 * Defines the records exchanged about media state: the quality and frame-rate limits requested,
 * the values actually applied, and the capabilities offered. Each record turns itself into a JSON
 * object through its ToJson method. Requested and caps objects leave out optional fields that are
 * unset or false, while the applied object writes every field, nulls included.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public readonly record struct MediaBitrateCap(int CapKbps, bool RelayBound);

public sealed record MediaStateRequested(
    string Quality, int MaxFps, string? BitrateMode = null,
    int? MaxBitrateKbps = null, int? MaxWidth = null, int? MaxHeight = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["quality"] = Quality, ["maxFps"] = MaxFps };
        if (BitrateMode is not null) o["bitrateMode"] = BitrateMode;
        if (MaxBitrateKbps is int kbps) o["maxBitrateKbps"] = kbps;
        // Width and height are written only as a pair, so if either is null, neither key appears.
        if (MaxWidth is int mw && MaxHeight is int mh) { o["maxWidth"] = MaxWidth; o["maxHeight"] = MaxHeight; }
        return o;
    }
}

public sealed record MediaStateApplied(
    int? Width, int? Height, int? MaxFps, int? EncoderFps, int? BitrateCapKbps, string? Codec)
{
    /// <summary>
    /// Shared instance with every field null, which serializes as six null-valued properties.
    /// </summary>
    public static readonly MediaStateApplied Unknown = new(null, null, null, null, null, null);

    public JsonObject ToJson() => new()
    {
        ["width"] = Width, ["height"] = Height, ["maxFps"] = MaxFps,
        ["encoderFps"] = EncoderFps, ["bitrateCapKbps"] = BitrateCapKbps, ["codec"] = Codec
    };
}

public sealed record MediaStateCaps(
    int? DisplayHz, IReadOnlyList<int> Fps, IReadOnlyList<string> BitrateModes,
    bool RasterBox, bool Adaptive,
    bool PasteAuto = false, bool Feedback = false, bool PowerExtras = false,
    bool Displays = false)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["displayHz"] = DisplayHz,
            ["fps"] = new JsonArray(Fps.Select(v => (JsonNode?)v).ToArray()),
            ["bitrateModes"] = new JsonArray(BitrateModes.Select(v => (JsonNode?)v).ToArray()),
            ["rasterBox"] = RasterBox,
            ["adaptive"] = Adaptive,
        };
        // Each flag is added only when true, so a false flag and a missing key read the same.
        if (PasteAuto) o["pasteAuto"] = true;
        if (Displays) o["displays"] = true;
        if (Feedback) o["feedback"] = true;
        if (PowerExtras) o["powerExtras"] = true;
        return o;
    }
}
