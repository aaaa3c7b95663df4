/*
 * Validates incoming media profile JSON and builds the JSON list of capture sources published by
 * the host. MediaProfile accepts only a fixed key set and fixed values, AnyMediaProfile routes
 * V2-shaped input to MediaPolicy, and ProfileJson serializes either form back. WindowSummaries
 * starts from the primary screen entry and adds filtered windows until a count or size cap is
 * reached.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Kernel;
using ApplicationScope = KernelApplicationScope;

public sealed record KernelApplicationScope(string SourceId, double SourceEpoch);

public static partial class SessionKernelView
{
    public const double MediaProfileMinIntervalMs = 1000;
    public const int MediaProfileRateLimit = 4;
    public const double MediaProfileRateWindowMs = 5000;

    /// <summary>
    /// The only quality strings MediaProfile accepts.
    /// </summary>
    private static readonly string[] Qualities = ["auto", "smooth", "clear", "2k", "4k", "1080p", "adaptive"];

    /// <summary>
    /// Example: {"quality":"clear","maxFps":30} gives ("clear", 30), while maxFps 25 or an extra
    /// key gives null.
    /// </summary>
    public static KernelMediaProfile? MediaProfile(JsonNode? value)
    {
        if (value is not JsonObject profile || !HostJs.Exact(profile, ["maxFps", "quality"])
            || JsJson.Str(profile["quality"]) is not { } quality || Array.IndexOf(Qualities, quality) < 0
            || JsJson.Num(profile["maxFps"]) is not (15 or 30 or 60)) return null;
        return new(quality, (int)JsJson.Num(profile["maxFps"])!.Value);
    }

    public static KernelMediaProfile? AnyMediaProfile(JsonNode? value)
    {
        // Keeps the parsed V2 object, so ProfileJson writes it back unchanged instead of the
        // two-field form.
        if (!MediaPolicy.IsProfileV2Shape(value)) return MediaProfile(value);
        var profile = MediaPolicy.ParseProfileV2(value);
        return profile is null ? null : new(profile.Quality, profile.MaxFps) { V2 = profile };
    }

    public static JsonObject ProfileJson(KernelMediaProfile profile) =>
        profile.V2?.ToJson() ?? new() { ["quality"] = profile.Quality, ["maxFps"] = profile.MaxFps };

    public static JsonObject PrimarySource() => new()
    {
        ["id"] = "screen:primary", ["name"] = "完整桌面", ["sourceKind"] = "screen",
        ["appName"] = "Desktop", ["appGroupId"] = "public-desktop", ["groupSize"] = 1,
        ["windowRole"] = "primary", ["thumbnailDataUrl"] = "", ["appIconDataUrl"] = null,
        ["recommended"] = true, ["closeable"] = false
    };

    [GeneratedRegex("^window:[0-9]+:[0-9]+\\z")]
    private static partial Regex WindowId();

    /// <summary>
    /// Windows are skipped for a bad id, an id over 80 characters, an empty trimmed title, or a
    /// duplicate id.
    /// </summary>
    public static JsonArray WindowSummaries(IEnumerable<(string Id, string Title)> windows)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        JsonArray sources = [PrimarySource()];
        foreach (var (id, titleValue) in windows)
        {
            var title = HostJs.Trim(titleValue);
            if (!WindowId().IsMatch(id) || id.Length > 80 || title.Length == 0 || !seen.Add(id)) continue;
            var source = PrimarySource();
            source["id"] = id;
            source["name"] = JsSlice(titleValue, 96);
            source["sourceKind"] = "window";
            source["appName"] = "";
            source["appGroupId"] = id;
            source["recommended"] = false;

            var candidates = (JsonArray)sources.DeepClone();
            candidates.Add(source.DeepClone());
            // Test-serializes the list with the new entry added. Hitting 32 entries or 14 KiB
            // stops the loop, so every later window is dropped too.
            if (sources.Count >= 32 || HostJs.ByteLength(JsJson.Stringify(candidates)) > 14 * 1024) break;
            sources.Add(source);
        }
        // The service treats Name as UTF-8 bytes. Accepting 96 ordinary Unicode characters can exceed the
        // final 14 KiB list cap and make Host publish a list the service rightly rejects.
        return sources;
    }

    /// <summary>
    /// Counts UTF-16 code units, matching JavaScript's slice.
    /// </summary>
    private static string JsSlice(string value, int length) => value.Length > length ? value[..length] : value;
}
