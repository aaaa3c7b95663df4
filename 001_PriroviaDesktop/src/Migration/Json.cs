using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Migration;

/// <summary>
/// Strict readers for the JSON files of a legacy userData root. Every malformed value reads as
/// null, so callers decide which failure code to raise.
/// </summary>
internal static class Json
{
    /// <summary>
    /// Parses UTF-8 bytes that must hold one JSON object; anything else throws the given code.
    /// </summary>
    public static JsonObject ParseObject(byte[] bytes, string code)
    {
        try
        {
            if (JsonNode.Parse(bytes) is JsonObject value)
            {
                return value;
            }
        }
        catch (JsonException exception)
        {
            throw new MigrationDataException(code, exception);
        }
        throw new MigrationDataException(code);
    }

    /// <summary>
    /// A JSON number with no fraction, as JavaScript compares it; 1.0 reads as 1.
    /// </summary>
    public static long? Integer(JsonObject value, string key) =>
        value[key] is JsonValue node && node.GetValueKind() == JsonValueKind.Number &&
        node.GetValue<double>() is var number && Math.Floor(number) == number && Math.Abs(number) <= 9007199254740991d
            ? (long)number
            : null;

    public static string? Text(JsonObject value, string key) =>
        value[key] is JsonValue node && node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : null;

    /// <summary>
    /// Standard padded base64 that re-encodes to the same text; other spellings of the same bytes
    /// read as null.
    /// </summary>
    public static byte[]? CanonicalBase64(string? text)
    {
        if (text is null) return null;
        try
        {
            var bytes = Convert.FromBase64String(text);
            return Convert.ToBase64String(bytes) == text ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool HasExactKeys(JsonObject value, params string[] keys) =>
        value.Count == keys.Length && keys.All(value.ContainsKey);
}
