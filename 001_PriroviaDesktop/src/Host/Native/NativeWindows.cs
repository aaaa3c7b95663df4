/*
 * Turns window handles given as decimal, hex or 0x-prefixed text into one lowercase 0x form, and
 * keeps a process-wide map of native windows keyed by that form. The map comes from the helper's
 * "list" reply and is reused for CacheDurationMs. Every read and write of the cache fields happens
 * under CacheGate. InvalidateNativeWindowCache makes the next lookup query the helper again.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Native;

public static class NativeWindows
{
    public const int CacheDurationMs = 1_000;
    private static readonly object CacheGate = new();
    private static double cachedAt;
    private static Dictionary<string, JsonObject> cachedWindows = new(StringComparer.Ordinal);

    public static string? NormalizeWindowHandle(string? value)
    {
        // Text made only of decimal digits is read as decimal, and anything else as hex with or
        // without 0x. So "255", "ff" and "0xFF" all give "0xff", while "10" gives "0xa".
        string text = NativeHelperClient.JsTrim(value).ToLowerInvariant();
        BigInteger? number = text.StartsWith("0x", StringComparison.Ordinal)
            ? ParseHex(text[2..])
            : IsDecimal(text)
                ? BigInteger.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture)
                : ParseHex(text);
        return number is not { } parsed ? null : "0x" + ToHex(parsed);
    }

    public static string? NativeWindowSourceId(string? value)
    {
        string? handle = NormalizeWindowHandle(value);
        // Produces the decimal form of the handle, so "0xff" becomes "window:255:native".
        return handle is null ? null : "window:" + ParseHex(handle[2..])!.Value.ToString(CultureInfo.InvariantCulture) + ":native";
    }

    private static bool IsDecimal(string text) => text.Length > 0 && text.All(character => character is >= '0' and <= '9');

    /// <summary>
    /// The leading "0" stops AllowHexSpecifier from reading digits such as "ff" as a negative
    /// two's-complement number.
    /// </summary>
    private static BigInteger? ParseHex(string digits) => digits.Length is 0 || !digits.All(Uri.IsHexDigit)
        ? null
        : BigInteger.Parse("0" + digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

    private static string ToHex(BigInteger value)
    {
        // BigInteger can emit a leading zero sign digit for positive values, so that digit is
        // trimmed, and zero itself stays "0".
        string text = value.ToString("x", CultureInfo.InvariantCulture).TrimStart('0');
        return text.Length == 0 ? "0" : text;
    }

    public static void InvalidateNativeWindowCache()
    {
        lock (CacheGate)
            cachedAt = 0;
    }

    public static async Task<IReadOnlyDictionary<string, JsonObject>> GetNativeWindowMap(
        INativeHelper helper,
        Func<double>? now = null)
    {
        now ??= () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (CacheGate)
        {
            if (now() - cachedAt < CacheDurationMs)
                return cachedWindows;
        }

        try
        {
            JsonObject response = await helper.Run(new SingleItemList<string>("list")).ConfigureAwait(false);
            // A malformed reply keeps the old map and does not restamp cachedAt, so the next call
            // asks the helper again.
            if (JsJson.Num(response["protocolVersion"]) != 1 || JsJson.Str(response["type"]) != "windows.snapshot" || response["payload"] is not JsonObject payload || payload["windows"] is not JsonArray windows)
            {
                lock (CacheGate)
                    return cachedWindows;
            }

            var parsed = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (JsonNode? item in windows)
            {
                if (item is not JsonObject entry || JsJson.Str(entry["handle"]) is not { } rawHandle)
                    throw new InvalidOperationException("window.handle is not a string");
                // Handles that fail to normalize are skipped, and when two entries normalize to
                // the same handle the later one wins.
                if (NormalizeWindowHandle(rawHandle) is { } handle)
                    parsed[handle] = entry;
            }

            lock (CacheGate)
            {
                cachedWindows = parsed;
                cachedAt = now();
                return cachedWindows;
            }
        }
        catch
        {
            // Any failure, including a non-string handle, caches an empty map for a full cache
            // period.
            lock (CacheGate)
            {
                cachedWindows = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
                cachedAt = now();
                return cachedWindows;
            }
        }
    }
}
