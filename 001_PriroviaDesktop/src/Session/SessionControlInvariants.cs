/*
 * Immutable video height and frame-rate limits, with LAN variants, serialized to camelCase JSON
 * objects.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public readonly record struct MediaCeiling(int MaxVideoHeight, int MaxFps);

public sealed record SessionLanCeiling(int MaxVideoHeight, int MaxFps)
{
    public JsonObject ToJson() => new() { ["maxVideoHeight"] = MaxVideoHeight, ["maxFps"] = MaxFps };
}

/// <summary>
/// Carries both the general and the LAN limits, plus whether the LAN pair applies.
/// </summary>
public sealed record MediaStateCeiling(int MaxVideoHeight, int MaxFps, bool Lan, int LanMaxVideoHeight, int LanMaxFps)
{
    public JsonObject ToJson() => new()
    {
        ["maxVideoHeight"] = MaxVideoHeight,
        ["maxFps"] = MaxFps,
        ["lan"] = Lan,
        ["lanMaxVideoHeight"] = LanMaxVideoHeight,
        ["lanMaxFps"] = LanMaxFps
    };
}
