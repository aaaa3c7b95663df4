/*
 * Checks the fresh-mid frame binding for a session. The binding tag must equal the single
 * constant, the media mid pool must hold 2 to 12 distinct well-formed mids, and the active mid
 * must be one of them. IsBinding and IsMediaMid test single values, and Validate combines them
 * before it builds a SessionBinding.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public static partial class FreshMidFrameBinding
{
    public const string Binding = "fresh-mid-v1";
    public const int PoolMinSize = 2, PoolMaxSize = 12, MaxLength = 128;

    /// <summary>
    /// A mid starts with a letter or digit, followed by up to 127 letters, digits, dots,
    /// underscores, tildes or hyphens, so it is 1 to 128 characters long. \z rejects a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._~-]{0,127}\z")]
    private static partial Regex MidPattern();

    public sealed record SessionBinding(string FrameBinding, List<string> MediaMids, string ActiveMediaMid);

    public static bool IsBinding(JsonNode? value) => JsJson.Str(value) == Binding;

    public static bool IsMediaMid(JsonNode? value)
    {
        var text = JsJson.Str(value);
        return text is not null && text.Length <= MaxLength && MidPattern().IsMatch(text);
    }

    public static SessionBinding Validate(JsonNode? frameBinding, JsonNode? mediaMids, JsonNode? activeMediaMid)
    {
        if (!IsBinding(frameBinding)) throw new InvalidOperationException("invalid-fresh-mid-frame-binding");
        // The pool is checked in this order: it must be an array, hold 2 to 12 entries, contain
        // only valid mids and have no duplicates under ordinal comparison. ["a","A"] passes, while
        // ["a","b","a"] fails on the repeated "a".
        if (mediaMids is not JsonArray array || array.Count < PoolMinSize || array.Count > PoolMaxSize
            || array.Any(mid => !IsMediaMid(mid))
            || array.Select(mid => JsJson.Str(mid)!).Distinct(StringComparer.Ordinal).Count() != array.Count)
            throw new InvalidOperationException("invalid-fresh-media-mid-pool");
        if (!IsMediaMid(activeMediaMid)) throw new InvalidOperationException("invalid-fresh-media-mid");
        var pool = array.Select(mid => JsJson.Str(mid)!).ToList();
        var active = JsJson.Str(activeMediaMid!)!;
        // Membership uses ordinal string equality. With a pool of ["a","b"], an active mid of "A"
        // is rejected even though it matches the pattern.
        if (!pool.Contains(active)) throw new InvalidOperationException("active-fresh-media-mid-not-in-pool");
        return new SessionBinding(Binding, pool, active);
    }
}
