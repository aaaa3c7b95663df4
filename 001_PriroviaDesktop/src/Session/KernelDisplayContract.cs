/*
 * Builds and strictly validates the display-list and display-selection replies exchanged with the
 * kernel; any malformed part makes the whole reply unusable, and null is returned.
 */
namespace Prirovia.Desktop.Session;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

public sealed record KernelDisplay(
    string Id,
    bool Primary,
    int Width,
    int Height,
    bool Current)
{
    public JsonObject ToJson()
    {
        return new JsonObject
        {
            ["id"] = Id,
            ["primary"] = Primary,
            ["width"] = Width,
            ["height"] = Height,
            ["current"] = Current,
        };
    }
}

public static partial class KernelDisplayContract
{
    public const string ListCommand = "displays";
    public const string SelectCommand = "select-display";
    public const string Primary = "screen:primary";

    /// <summary>
    /// Matches "screen:" followed by 1 to 9 digits with no leading zero, so "screen:0" and
    /// "screen:01" fail.
    /// </summary>
    [GeneratedRegex(@"\Ascreen:[1-9][0-9]{0,8}\z")]
    private static partial Regex SecondaryId();

    public static bool IsDisplaySourceId(string? id) =>
        id == Primary || (id is not null && SecondaryId().IsMatch(id));

    public static IReadOnlyList<KernelDisplay>? ReadList(JsonNode? result)
    {
        // The reply must be an object whose only key is "displays", holding 1 to 32 entries.
        if (result is not JsonObject root || root.Count != 1 ||
            root[ListCommand] is not JsonArray displays ||
            displays.Count is < 1 or > 32)
        {
            return null;
        }
        var output = new List<KernelDisplay>(displays.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sawPrimary = false;
        var sawCurrent = false;
        foreach (JsonNode? value in displays)
        {
            // Each entry needs exactly five keys, a unique valid id, a primary flag equal to
            // whether the id is "screen:primary", at most one current entry in the list, and width
            // and height that pass PixelSize.
            if (value is not JsonObject item || item.Count != 5 ||
                JsJson.Str(item["id"]) is not { } id ||
                !IsDisplaySourceId(id) || !seen.Add(id) ||
                JsJson.Bool(item["primary"]) != (id == Primary) ||
                JsJson.Bool(item["current"]) is not { } current ||
                (current && sawCurrent) ||
                PixelSize(item["width"]) is not { } width ||
                PixelSize(item["height"]) is not { } height)
            {
                return null;
            }
            output.Add(new KernelDisplay(id, id == Primary, width, height, current));
            sawPrimary |= id == Primary;
            sawCurrent |= current;
        }
        // A list that lacks the primary display is refused even when every entry is valid.
        return sawPrimary ? output : null;
    }

    private static int? PixelSize(JsonNode? value)
    {
        // Sizes must be whole numbers from 1 to 65536, so 1920 passes while 0 or 1920.5 fail.
        if (JsJson.Num(value) is not { } size || !JsJson.IsSafeInteger(size) || size is < 1 or > 65536)
        {
            return null;
        }
        return (int)size;
    }

    public static long? ReadSelection(JsonNode? result, string? requestedId, long previousEpoch)
    {
        // The reply needs exactly two keys, must echo the requested id, and must carry an epoch
        // above the previous one; with previous 3, an epoch of 4 returns 4, while 3 returns null.
        if (result is not JsonObject root || root.Count != 2 ||
            !IsDisplaySourceId(requestedId) ||
            JsJson.Str(root["sourceId"]) != requestedId ||
            previousEpoch < 1 ||
            JsJson.Num(root["sourceEpoch"]) is not { } epoch ||
            !JsJson.IsSafeInteger(epoch) || epoch <= previousEpoch)
        {
            return null;
        }
        return (long)epoch;
    }
}
