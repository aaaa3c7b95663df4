/*
 * Checks the shape of parsed JSON nodes and reads typed values from them. Record, Fields, Integer
 * and Boolean throw the exception built by the caller's factory when a check fails, while Number
 * and String return null instead, so each caller picks which fields are fatal.
 */
namespace Prirovia.Desktop.Media;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;

// Shape checks for JSON nodes; failing checks throw the supplied exception.
internal static class JsonShape
{
    public static JsonObject Record(JsonNode? value, Func<Exception> invalid) =>
        value as JsonObject ?? throw invalid();

    /// <summary>
    /// The object must hold exactly the listed keys: the counts must match and every name must be
    /// present, so both a missing key and an extra key throw.
    /// </summary>
    public static void Fields(JsonObject value, IReadOnlyCollection<string> names, Func<Exception> invalid)
    {
        if (value.Count != names.Count || names.Any(name => !value.ContainsKey(name)))
            throw invalid();
    }

    /// <summary>
    /// Only a JSON number gives a value; a numeric string, a boolean, JSON null or a missing node
    /// gives null.
    /// </summary>
    public static double? Number(JsonNode? value)
    {
        return value is JsonValue node
            && node.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && node.TryGetValue(out double number)
            ? number
            : null;
    }

    /// <summary>
    /// Accepts only a non-negative number that passes JsNumber.IsSafeInteger and is at most
    /// maximum, which defaults to 2^53−1. For example 42 gives 42, while 3.5, -1 and a number sent
    /// as a string all throw.
    /// </summary>
    public static long Integer(JsonNode? value, Func<Exception> invalid, double maximum = 9007199254740991)
    {
        return Number(value) is { } number
            && JsNumber.IsSafeInteger(number) && number >= 0 && number <= maximum
            ? (long)number : throw invalid();
    }

    public static long Integer(double number, Func<Exception> invalid, double maximum = 9007199254740991) =>
        JsNumber.IsSafeInteger(number) && number >= 0 && number <= maximum ? (long)number : throw invalid();

    /// <summary>
    /// Only the JSON literals true and false are accepted; a null node or any other kind throws.
    /// </summary>
    public static bool Boolean(JsonNode? value, Func<Exception> invalid)
    {
        return value is JsonValue node ? node.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            _ => throw invalid(),
        } : throw invalid();
    }

    public static string? String(JsonNode? value)
    {
        return value is JsonValue node && node.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? node.GetValue<string>()
            : null;
    }

    /// <summary>
    /// True for a C# null, which is what JsonObject gives both for a JSON null value and for an
    /// absent key.
    /// </summary>
    public static bool IsNull(JsonNode? value) => value is null;
}
