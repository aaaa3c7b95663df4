/*
 * Validates and builds kernel performance settings: 15 and 30 fps are accepted, and 60 only when
 * the experiment flag is a boxed true. Arguments arrive as object, so numbers go through
 * NumberValue and flags are tested for a real bool; IsProfile applies the same rules to JSON, and
 * ChangeLabel picks a localized change text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
namespace Prirovia.Desktop.Session;
public sealed record KernelDecoderPrecheck(string Codec, int CodedWidth, int CodedHeight, bool OptimizeForLatency, string HardwareAcceleration);
public static class KernelPerformanceProfiles
{
    public const string Level51ProfileLevelId = "42e033";
    public const string Level52ProfileLevelId = "42e034";
    public static readonly KernelDecoderPrecheck UhdDecoderPrecheck = new("avc1.42e034", 3840, 2160, true, "prefer-hardware");
    private static readonly IReadOnlyList<int> Ordinary = [15, 30];
    private static readonly IReadOnlyList<int> Experiment = [15, 30, 60];
    public static IReadOnlyList<int> FpsOptions(object experiment) => experiment is true ? Experiment : Ordinary;
    /// <summary>
    /// Boxed integer and floating types become a double; anything else, such as decimal or a
    /// string, yields null and fails validation.
    /// </summary>
    private static double? NumberValue(object value) => value switch { int number => number, long number => number, double number => number, float number => number, short number => number, byte number => number, sbyte number => number, uint number => number, ulong number => number, ushort number => number, _ => null };
    public static bool FpsAllowed(object fps, object experiment) { if (NumberValue(fps) is not double value) return false; return value == 15 || value == 30 || (experiment is true && value == 60); }
    /// <summary>
    /// Unlike FpsAllowed, a non-bool experiment throws here; an fps of 30.0 passes and is stored as
    /// 30.
    /// </summary>
    public static KernelPerformanceProfile Create(object fps, object experiment) { if (experiment is not bool enabled || !FpsAllowed(fps, experiment)) throw new ArgumentException("kernel-performance-profile-invalid"); return new((int)NumberValue(fps)!.Value, enabled); }
    /// <summary>
    /// Only the fps comparison picks between the single-change texts, so when neither value differs
    /// the quality text is returned.
    /// </summary>
    public static string ChangeLabel(string previousQuality, double previousMaxFps, string nextQuality, double nextMaxFps) { var fps = previousMaxFps != nextMaxFps; var quality = previousQuality != nextQuality; return fps && quality ? Ui.UiL10n.Text("profile.changed.both") : !fps ? Ui.UiL10n.Text("profile.changed.quality") : Ui.UiL10n.Text("profile.changed.fps"); }
    public static bool IsProfile(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = value.EnumerateObject().Select(p=>p.Name).Order(StringComparer.Ordinal).ToArray();
        // The sorted names must be exactly fps and uhd, so extra or duplicated properties are
        // rejected.
        if (string.Join(",", names) != "fps,uhd") return false;
        var uhd = value.GetProperty("uhd");
        if (uhd.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return false;
        var fps = value.GetProperty("fps");
        // The uhd flag plays the experiment role, so 60 passes only when uhd is true.
        return fps.ValueKind == JsonValueKind.Number && FpsAllowed(fps.GetDouble(),uhd.GetBoolean());
    }
}
