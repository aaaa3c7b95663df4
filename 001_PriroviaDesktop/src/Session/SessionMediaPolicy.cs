/*
 * Holds the media limits a desktop session runs under and turns them into JSON.
 * SessionMediaPolicy's ToJson output is also what SameAs compares, so two policies match when
 * their serialized forms match. MediaProfileV2 serializes one profile and leaves out unset
 * optional fields.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
namespace Prirovia.Desktop.Session;
public sealed record SessionMediaPolicy(
    bool HighFps,
    int RelayMaxFps,
    bool AdaptiveEntry,
    bool Ultrawide2k,
    IReadOnlyList<int> SaverCapsKbps,
    IReadOnlyList<int> StandardCapsKbps,
    IReadOnlyDictionary<int, int> FpsScalePercent,
    int CustomMinKbps,
    int CustomMaxKbps)
{
    public static readonly SessionMediaPolicy Default = new(
        true, 60, true, true, [800, 1500, 2500, 4000], [3000, 5000, 8000, 12000],
        new Dictionary<int, int> { [15] = 60, [30] = 80, [60] = 100, [90] = 125, [120] = 140, [144] = 150 },
        1000, 50000);
    /// <summary>
    /// Any mode other than exactly "saver", including null or "Saver", selects the standard caps.
    /// </summary>
    public IReadOnlyList<int> CapsKbps(string mode) => mode == "saver" ? SaverCapsKbps : StandardCapsKbps;
    /// <summary>
    /// This is init-only and not a positional parameter, so it is set through an initializer or
    /// `with`, yet it still feeds ToJson and SameAs.
    /// </summary>
    public SessionAdaptiveMemory AdaptiveMemory { get; init; } = SessionAdaptiveMemory.Default;
    public JsonObject ToJson()
    {
        var scale = new JsonObject();
        // Only rates listed in MediaPolicy.Fps are written, and each one needs a key in
        // FpsScalePercent or the indexer throws; extra keys are dropped.
        foreach (var fps in MediaPolicy.Fps) scale[fps.ToString(CultureInfo.InvariantCulture)] = FpsScalePercent[fps];
        return new JsonObject
        {
            ["highFps"] = HighFps,
            ["relayMaxFps"] = RelayMaxFps,
            ["adaptiveEntry"] = AdaptiveEntry,
            ["ultrawide2k"] = Ultrawide2k,
            ["capsKbps"] = new JsonObject
            {
                ["saver"] = new JsonArray([.. SaverCapsKbps.Select(value => (JsonNode?)value)]),
                ["standard"] = new JsonArray([.. StandardCapsKbps.Select(value => (JsonNode?)value)]),
            },
            ["fpsScalePercent"] = scale,
            ["customKbps"] = new JsonArray((JsonNode?)CustomMinKbps, CustomMaxKbps),
            ["adaptiveMemory"] = new JsonObject
            {
                ["startMs"] = AdaptiveMemory.StartMs,
                ["maxMs"] = AdaptiveMemory.MaxMs,
                ["marginPercent"] = AdaptiveMemory.MarginPercent,
            },
        };
    }
    /// <summary>
    /// Comparing the JSON compares list and dictionary contents instead of the references that
    /// record equality would use.
    /// </summary>
    public bool SameAs(SessionMediaPolicy other) => JsJson.Canonical(ToJson()) == JsJson.Canonical(other.ToJson());
}
public sealed record SessionAdaptiveMemory(double StartMs, double MaxMs, double MarginPercent)
{
    /// <summary>
    /// Values are in milliseconds, so 120000 is two minutes and 1800000 is thirty.
    /// </summary>
    public static readonly SessionAdaptiveMemory Default = new(120000, 1_800_000, 110);
}
public sealed partial record MediaProfileV2(
    string Quality, int MaxFps, string BitrateMode,
    int? MaxBitrateKbps = null, int? MaxWidth = null, int? MaxHeight = null)
{
    public bool HasBox => MaxWidth is not null && MaxHeight is not null;

    public JsonObject ToJson()
    {
        var obj = new JsonObject { ["quality"] = Quality, ["maxFps"] = MaxFps, ["bitrateMode"] = BitrateMode };
        if (MaxBitrateKbps is { } bitrate) obj["maxBitrateKbps"] = bitrate;
        // A profile that sets only one of width or height emits neither.
        if (HasBox) { obj["maxWidth"] = MaxWidth; obj["maxHeight"] = MaxHeight; }
        return obj;
    }
}
public sealed record MediaFpsResolution(int Fps, IReadOnlyList<string> Limits);
