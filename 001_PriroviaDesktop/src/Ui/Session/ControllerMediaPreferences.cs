/*
 * Remembers a media choice for each host in two JSON documents. The legacy record holds only the
 * quality and a frame rate of at most 60. The V2 record holds the fuller choice next to the
 * released value it was written with. Hosts are keyed by a SHA-256 hash of a validated host id,
 * and every parse path rejects values outside fixed sets, turning a document with any bad part
 * into an empty list. Write normalises the new value, rewrites the legacy list in recency order
 * capped at Limit, and keeps V2 entries only for hosts still present in that list.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>Controller-owned remembered media values, fail-closed.</summary>
public static partial class ControllerMediaPreferences
{
    public const string File = "prirovia-preferences/remote-media.json";
    public const string V2File = "prirovia-preferences/remote-media-v2.json";
    /// <summary>
    /// Maximum number of hosts in one document: Document rejects a larger profiles object, and
    /// Write drops the oldest hosts to stay within it.
    /// </summary>
    public const int Limit = 64;
    public const long MaxBytes = 16384;
    /// <summary>Stored quality value of the 720p tier.</summary>
    public const string Quality720p = "720p";

    public static readonly KernelMediaProfile Default = new("1080p", 30);

    /// <summary>The only keys a stored media entry may carry.</summary>
    public static readonly IReadOnlyList<string> EntryKeys = new FixedList<string>(new[]
        { "quality", "maxFps", "bitrateMode", "maxBitrateKbps", "fitScreen" });

    public static KernelMediaProfile DefaultFor(string planTier) => Default;

    [GeneratedRegex("^device_[A-Za-z0-9_-]{8,80}\\z")]
    private static partial Regex HostPattern();
    [GeneratedRegex("^[a-f0-9]{64}\\z")]
    private static partial Regex KeyPattern();
    /// <summary>
    /// The host must be "device_" followed by 8 to 80 letters, digits, underscores or hyphens. The
    /// result is 64 lowercase hex characters, which is exactly what KeyPattern demands of stored
    /// keys, so the files never hold the raw host id.
    /// </summary>
    public static string Key(string host) =>
        host is not null && HostPattern().IsMatch(host)
            ? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(host)))
            : throw new ArgumentException("controller-media-target-invalid");

    private static ArgumentException Invalid() => new("controller-media-profile-invalid");
    /// <summary>
    /// Parses the number's raw JSON text with the invariant culture, so 30, 30.0 and 3e1 all give
    /// 30 and the set checks that follow compare exact double values.
    /// </summary>
    private static double Number(JsonValue value) => double.Parse(
        value.ToJsonString(),
        NumberStyles.AllowLeadingSign
        | NumberStyles.AllowDecimalPoint
        | NumberStyles.AllowExponent,
        CultureInfo.InvariantCulture
    );

    public static KernelMediaProfile ParseReleased(JsonNode value)
    {
        // The released form must have exactly these two keys with a string quality and a numeric
        // maxFps; an extra key or a wrong type throws.
        if (
            value is not JsonObject { Count: 2 } entry
            || !entry.ContainsKey("quality")
            || !entry.ContainsKey("maxFps")
            || entry["quality"] is not JsonValue { } qualityNode
            || qualityNode.GetValueKind() != JsonValueKind.String
            || entry["maxFps"] is not JsonValue { } fpsNode
            || fpsNode.GetValueKind() != JsonValueKind.Number
        )
        {
            throw Invalid();
        }
        var quality = qualityNode.GetValue<string>();
        if (Number(fpsNode) is not (15 or 30 or 60))
            throw Invalid();
        // The released record knows neither the 90/120/144 rates nor the
        // 720p tier; a value outside its set fails closed.
        if (quality is not ("1080p" or "clear" or "2k" or "4k" or "adaptive" or "auto" or "smooth"))
            throw Invalid();
        // Clear, 2k, auto and smooth all fold to "2k"; only 1080p, 4k and adaptive keep their
        // name. The int cast is exact because the value already matched 15, 30 or 60.
        return new(quality is "1080p" or "4k" or "adaptive" ? quality : "2k", (int)Number(fpsNode));
    }

    public static KernelMediaProfile Parse(JsonNode value)
    {
        // Unlike the released form, any subset of EntryKeys is allowed here as long as quality and
        // maxFps are present.
        if (
            value is not JsonObject entry
            || !entry.ContainsKey("quality")
            || !entry.ContainsKey("maxFps")
            || !entry.All(item => EntryKeys.Contains(item.Key))
            || entry["quality"] is not JsonValue qualityNode
            || qualityNode.GetValueKind() != JsonValueKind.String
            || entry["maxFps"] is not JsonValue fpsNode
            || fpsNode.GetValueKind() != JsonValueKind.Number
        )
        {
            throw Invalid();
        }
        var quality = qualityNode.GetValue<string>();
        var fps = Number(fpsNode);
        if (fps is not (15 or 30 or 60 or 90 or 120 or 144))
            throw Invalid();
        if (quality is not ("1080p" or "clear" or "2k" or "4k" or "adaptive" or "auto" or Quality720p or "smooth"))
            throw Invalid();
        string? bitrateMode = null;
        if (entry.ContainsKey("bitrateMode"))
        {
            if (entry["bitrateMode"] is not JsonValue mode
                || mode.GetValueKind() != JsonValueKind.String
                || !MediaPolicy.BitrateModes.Contains(mode.GetValue<string>()))
            {
                throw Invalid();
            }
            bitrateMode = mode.GetValue<string>();
        }
        // The custom ceiling travels only with the custom mode.
        if (entry.ContainsKey("maxBitrateKbps") != (bitrateMode == "custom"))
            throw Invalid();
        int? customBitrateKbps = null;
        if (bitrateMode == "custom")
        {
            if (entry["maxBitrateKbps"] is not JsonValue ceiling
                || ceiling.GetValueKind() != JsonValueKind.Number)
                throw Invalid();
            var ceilingValue = Number(ceiling);
            // The ceiling must be a whole number from 500 to 1,000,000, so 2500.5 or 400 throws,
            // and the int cast cannot overflow.
            if (ceilingValue != Math.Floor(ceilingValue)
                || ceilingValue is < 500 or > 1_000_000)
                throw Invalid();
            customBitrateKbps = (int)ceilingValue;
        }
        var fitScreen = false;
        if (entry.ContainsKey("fitScreen"))
        {
            if (entry["fitScreen"] is not JsonValue fit
                || fit.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
                throw Invalid();
            fitScreen = fit.GetValue<bool>();
        }
        // A stored 720p becomes quality 1080p with Box720p set, which Entry turns back into 720p;
        // for example, 720p at 90 fps parses to 1080p, 90, Box720p true.
        return new(
            quality is "1080p" or Quality720p
                ? "1080p"
                : quality is "4k" or "adaptive"
                    ? quality
                    : "2k",
            (int)Number(fpsNode))
        {
            Box720p = quality == Quality720p,
            // Standard carries absence.
            BitrateMode = bitrateMode is null or "standard" ? null : bitrateMode,
            CustomBitrateKbps = customBitrateKbps,
            FitScreen = fitScreen,
        };
    }

    /// <summary>
    /// Write validates and normalises a profile by passing it through this and then Parse. If the
    /// mode is custom but CustomBitrateKbps is null, the written key holds null and Parse throws.
    /// </summary>
    public static JsonObject Entry(KernelMediaProfile profile)
    {
        // The quality and fps keys lead, in this order.
        var entry = new JsonObject { ["quality"] = profile.Box720p ? Quality720p : profile.Quality, ["maxFps"] = profile.MaxFps };
        // Standard is written by its absence.
        var bitrateMode = profile.BitrateMode;
        if (bitrateMode is not null and not "standard")
        {
            entry["bitrateMode"] = bitrateMode;
            if (bitrateMode == "custom")
                entry["maxBitrateKbps"] = profile.CustomBitrateKbps;
        }
        if (profile.FitScreen)
            entry["fitScreen"] = true;
        return entry;
    }

    /// <summary>The value the released record holds: the same quality,
    /// capped at 60 fps.</summary>
    public static KernelMediaProfile Released(KernelMediaProfile profile) =>
        new(profile.Quality, Math.Min(profile.MaxFps, 60));

    /// <summary>
    /// For example, 1080p at 120 fps releases as 1080p at 60, which compares unequal, so that host
    /// needs a V2 entry.
    /// </summary>
    public static bool HasV2Values(KernelMediaProfile profile) => profile != Released(profile);

    public static KernelMediaProfile FromMessage(JsonObject message)
    {
        var entry = new JsonObject();
        foreach (var key in EntryKeys)
        {
            // The node is cloned because a JsonNode can have only one parent, and adding the
            // message's own node to this object would throw. Keys outside EntryKeys are dropped
            // rather than rejected.
            if (message.TryGetPropertyValue(key, out var value))
                entry[key] = value?.DeepClone();
        }
        return Parse(entry);
    }

    private static JsonObject? Document(string? text)
    {
        if (text is null)
            return null;

        // Requires exactly schemaVersion equal to 1 and a profiles object of at most Limit entries
        // whose keys all look like Key output. Malformed JSON throws here and is caught by the
        // callers.
        if (
            JsonNode.Parse(text) is not JsonObject { Count: 2 } document
            || !document.ContainsKey("schemaVersion")
            || !document.ContainsKey("profiles")
            || document["schemaVersion"] is not JsonValue schemaNode
            || schemaNode.GetValueKind() != JsonValueKind.Number
            || Number(schemaNode) != 1
            || document["profiles"] is not JsonObject profiles
            || profiles.Count > Limit
            || profiles.Any(entry => !KeyPattern().IsMatch(entry.Key))
        )
        {
            return null;
        }
        return profiles;
    }

    public static List<KeyValuePair<string, KernelMediaProfile>> ParseDocument(string? text)
    {
        try
        {
            // Any exception, including one bad entry failing ParseReleased, discards the whole
            // document rather than keeping the valid entries.
            return Document(text) is { } profiles
                ? profiles.Select(entry => KeyValuePair.Create(entry.Key, ParseReleased(entry.Value!))).ToList()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    /// <summary>The exact released value plus the fuller choice.</summary>
    public static List<(string Key, KernelMediaProfile Released, KernelMediaProfile Profile)> ParseV2Document(string? text)
    {
        try
        {
            return Document(text) is { } profiles
                ? profiles.Select(entry =>
                {
                    // Each V2 entry must be an object with exactly the keys released and profile;
                    // both parts are then fully validated.
                    if (entry.Value is not JsonObject pair || pair.Count != 2
                        || pair["released"] is not { } releasedValue
                        || pair["profile"] is not { } profileValue)
                        throw Invalid();
                    return (entry.Key, ParseReleased(releasedValue), Parse(profileValue));
                }).ToList()
                : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    /// <summary>The V2 choice is used only where its released value agrees
    /// with the legacy record; otherwise the legacy value stands.</summary>
    public static KernelMediaProfile? ReadStored(string? text, string host)
        => ReadStored(text, null, host);

    public static KernelMediaProfile? ReadStored(string? text, string? v2Text, string host)
    {
        var hash = Key(host);
        // Without a legacy entry the host is treated as unknown, even if V2 holds a value for it.
        var legacy = ParseDocument(text).LastOrDefault(entry => entry.Key == hash);
        if (legacy.Key is null)
            return null;
        var v2 = ParseV2Document(v2Text).LastOrDefault(entry => entry.Key == hash);
        // A V2 choice counts only if its stored released value and its own capped value both equal
        // the legacy entry. If the legacy record was later rewritten without V2, the two disagree
        // and the legacy value wins.
        return v2.Key is not null && v2.Released == legacy.Value && Released(v2.Profile) == legacy.Value
            ? v2.Profile
            : legacy.Value;
    }

    /// <summary>
    /// With nothing stored, DefaultFor gives 1080p at 30 whatever the plan tier.
    /// </summary>
    public static KernelMediaProfile Read(string? text, string host, string? planTier = null)
        => ReadStored(text, host) ?? DefaultFor(planTier);

    public static KernelMediaProfile Read(string? text, string? v2Text, string host, string? planTier)
        => ReadStored(text, v2Text, host) ?? DefaultFor(planTier);

    public static (KernelMediaProfile Released, string Text) Write(string? existing, string host, KernelMediaProfile value)
    {
        // Legacy-only callers pass no V2 text, discard the V2 text, and receive only the released
        // form of the saved profile.
        var (profile, text, _) = Write(existing, null, host, value);
        return (Released(profile), text);
    }

    /// <summary>The released value rides the legacy record; the fuller value
    /// rides V2 only when it differs from the released one.</summary>
    public static (KernelMediaProfile Profile, string LegacyText, string V2Text) Write(string? existing, string? existingV2, string host, KernelMediaProfile value)
    {
        // An invalid value, such as 45 fps or a custom ceiling of 100, throws here before either
        // document is built.
        var profile = Parse(Entry(value));
        var released = Released(profile);
        var hash = Key(host);
        // Existing legacy text that fails to parse counts as empty, so the write then keeps only
        // this host.
        var legacy = ParseDocument(existing)
            .Where(entry => entry.Key != hash)
            .ToList();
        legacy.Add(KeyValuePair.Create(hash, released));
        // With 64 hosts stored, writing a new 65th removes the entry at index 0, the one written
        // longest ago.
        while (legacy.Count > Limit)
        {
            // Least-recently-written host drops out; rewriting a host moves
            // it to the end.
            legacy.RemoveAt(0);
        }
        var kept = legacy.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        // Drops this host's old V2 entry and any entry whose host was trimmed from the legacy
        // list, so V2 never outlives the legacy record.
        var v2 = ParseV2Document(existingV2)
            .Where(entry => entry.Key != hash && kept.Contains(entry.Key))
            .ToList();
        // A profile that survives the 60 fps cap unchanged gets no V2 entry, and its old one is
        // already removed.
        if (HasV2Values(profile))
            v2.Add((hash, released, profile));
        return (profile, Serialize(legacy), SerializeV2(v2));
    }

    public static string Serialize(IEnumerable<KeyValuePair<string, KernelMediaProfile>> profiles)
    {
        var entries = new JsonObject();
        // JsonObject keeps insertion order, so the file lists hosts oldest first and the next
        // Write reads them back in that order for trimming.
        foreach (var (key, profile) in profiles)
            entries[key] = new JsonObject { ["quality"] = profile.Quality, ["maxFps"] = profile.MaxFps };
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["profiles"] = entries,
        }.ToJsonString() + "\n";
    }

    public static string SerializeV2(IEnumerable<(string Key, KernelMediaProfile Released, KernelMediaProfile Profile)> entries)
    {
        var profiles = new JsonObject();
        foreach (var (key, released, profile) in entries)
        {
            // The released pair is stored beside the profile so ReadStored can check it against
            // the legacy record.
            profiles[key] = new JsonObject
            {
                ["released"] = new JsonObject { ["quality"] = released.Quality, ["maxFps"] = released.MaxFps },
                ["profile"] = Entry(profile),
            };
        }
        return new JsonObject
        {
            ["schemaVersion"] = 1,
            ["profiles"] = profiles,
        }.ToJsonString() + "\n";
    }
}
