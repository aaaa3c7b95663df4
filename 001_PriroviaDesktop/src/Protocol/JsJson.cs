using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Protocol;

/// <summary>
/// JSON as JavaScript reads and writes it: JSON.parse, JSON.stringify, typeof checks and
/// Number's rules. The same documents are read and signed by JavaScript programs, so every text
/// written here must match theirs byte for byte.
/// </summary>
public static class JsJson
{
    private const double MaxSafeInteger = 9007199254740991;

    /// <summary>
    /// The string when the value is a JSON string (typeof value === "string"), else null.
    /// </summary>
    public static string? Str(JsonNode? value) =>
        value is JsonValue scalar && scalar.GetValueKind() == JsonValueKind.String ? Text(scalar) : null;

    /// <summary>
    /// The number when the value is a JSON number (typeof value === "number"), else null.
    /// </summary>
    public static double? Num(JsonNode? value) =>
        value is JsonValue scalar && scalar.GetValueKind() == JsonValueKind.Number ? Number(scalar) : null;

    /// <summary>
    /// The boolean when the value is true or false (typeof value === "boolean"), else null.
    /// </summary>
    public static bool? Bool(JsonNode? value) =>
        value is JsonValue scalar ? scalar.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

    /// <summary>
    /// The number held by a JSON number value, whatever .NET type carries it.
    /// </summary>
    public static double Number(JsonValue value) =>
        value.TryGetValue(out double number) ? number : double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Number.isSafeInteger: an integer from -(2^53 - 1) to 2^53 - 1; null, NaN and infinities are
    /// not.
    /// </summary>
    public static bool IsSafeInteger(double? value) =>
        IsInteger(value) && Math.Abs(value!.Value) <= MaxSafeInteger;

    /// <summary>
    /// Number.isInteger: a finite number with no fraction.
    /// </summary>
    public static bool IsInteger(double? value) =>
        value is { } number && double.IsFinite(number) && Math.Floor(number) == number;

    /// <summary>
    /// The object has exactly these own keys, no more and no fewer; anything but an object fails.
    /// </summary>
    public static bool HasExactKeys(this JsonNode? value, params string[] keys) =>
        value is JsonObject obj && obj.Count == keys.Length && keys.All(obj.ContainsKey);

    /// <summary>
    /// The key is present and holds JSON null (value === null); a missing key is undefined, not
    /// null.
    /// </summary>
    public static bool IsNullProperty(JsonNode? value, string key) =>
        value is JsonObject obj && obj.TryGetPropertyValue(key, out var property) && property is null;

    /// <summary>
    /// String(value): null gives "null", an array joins its items with commas and an object gives
    /// "[object Object]".
    /// </summary>
    public static string JsString(this JsonNode? value) => value switch
    {
        null => "null",
        JsonObject => "[object Object]",
        JsonArray array => string.Join(",", array.Select(item => item is null ? "" : JsString(item))),
        JsonValue scalar => scalar.GetValueKind() switch
        {
            JsonValueKind.String => Text(scalar),
            JsonValueKind.Number => NumberToString(Number(scalar)),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "null",
        },
        _ => "null",
    };

    /// <summary>
    /// ECMAScript Number::toString: the shortest digits that read back as the same double, plain
    /// from 1e-6 up to below 1e21 and in exponent form ("1e+21", "1e-7") outside that range.
    /// </summary>
    public static string NumberToString(double value)
    {
        if (double.IsNaN(value)) return "NaN";
        // Covers -0 too, which JavaScript prints as "0".
        if (value == 0) return "0";
        if (value < 0) return "-" + NumberToString(-value);
        if (double.IsPositiveInfinity(value)) return "Infinity";
        // "R" gives the shortest round-trip digits; only their layout differs from JavaScript.
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        var marker = text.IndexOf('E');
        var mantissa = marker < 0 ? text : text[..marker];
        var point = mantissa.IndexOf('.');
        var digits = point < 0 ? mantissa : mantissa.Remove(point, 1);
        // n is the position of the decimal point relative to the digits, as in the standard's
        // s × 10^(n−k).
        var n = (point < 0 ? mantissa.Length : point) + (marker < 0 ? 0 : int.Parse(text.AsSpan(marker + 1), CultureInfo.InvariantCulture));
        var significant = digits.TrimStart('0');
        n -= digits.Length - significant.Length;
        digits = significant.TrimEnd('0');
        var k = digits.Length;
        if (k <= n && n <= 21) return digits + new string('0', n - k);
        if (0 < n && n <= 21) return digits[..n] + "." + digits[n..];
        if (-6 < n && n <= 0) return "0." + new string('0', -n) + digits;
        var exponent = n - 1;
        return (k == 1 ? digits : digits[..1] + "." + digits[1..]) + (exponent < 0 ? "e-" : "e+") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// JSON.stringify(value) with no indentation. Keys keep JavaScript's own-property order:
    /// array-index keys ascending first, then the rest as inserted.
    /// </summary>
    public static string Stringify(JsonNode? value)
    {
        var builder = new StringBuilder();
        Write(builder, value, false);
        return builder.ToString();
    }

    public static byte[] StringifyUtf8(JsonNode? value) => Utf8.Lenient.GetBytes(Stringify(value));

    /// <summary>
    /// JSON.stringify(value, null, 2).
    /// </summary>
    public static string StringifyIndented(JsonNode? value) => Host.Authorization.JsJsonIndented.Stringify(value);

    /// <summary>
    /// The canonical JSON that signatures and digests cover: JSON.stringify's text with every
    /// object's keys sorted by UTF-16 code units (JavaScript's default sort), arrays kept in
    /// order, so equal values give equal text whatever their key order.
    /// </summary>
    public static string Canonical(JsonNode? value)
    {
        var builder = new StringBuilder();
        Write(builder, value, true);
        return builder.ToString();
    }

    public static byte[] CanonicalUtf8(JsonNode? value) => Utf8.Lenient.GetBytes(Canonical(value));

    /// <summary>
    /// Appends the string as JSON.stringify quotes it: the two-letter escapes, \u00xx for the other
    /// control characters and \uxxxx for lone surrogates; everything else, non-ASCII included, is
    /// kept as is.
    /// </summary>
    public static void Quote(StringBuilder builder, string text)
    {
        builder.Append('"');
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) builder.Append(c).Append(text[++i]);
                    else if (c < ' ' || char.IsSurrogate(c)) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else builder.Append(c);
                    break;
            }
        }
        builder.Append('"');
    }

    /// <summary>
    /// Deep equality of two JSON values: objects by key set and values whatever their order,
    /// arrays item by item, numbers by value.
    /// </summary>
    public static bool DeepEquals(JsonNode? left, JsonNode? right) => (left, right) switch
    {
        (null, null) => true,
        (JsonObject a, JsonObject b) => a.Count == b.Count && a.All(pair => b.TryGetPropertyValue(pair.Key, out var other) && DeepEquals(pair.Value, other)),
        (JsonArray a, JsonArray b) => a.Count == b.Count && a.Select((item, index) => DeepEquals(item, b[index])).All(same => same),
        (JsonValue a, JsonValue b) => a.GetValueKind() == b.GetValueKind() && a.GetValueKind() switch
        {
            JsonValueKind.String => Text(a) == Text(b),
            JsonValueKind.Number => Number(a) == Number(b),
            _ => true,
        },
        _ => false,
    };

    /// <summary>
    /// JSON.parse(text). Numbers become doubles, a repeated key keeps its first place and its last
    /// value, and lone surrogate escapes are kept; anything JSON.parse refuses throws
    /// JsonException.
    /// </summary>
    public static JsonNode? Parse(string text) => new Reader(text).Document();

    /// <summary>
    /// JSON.parse of the bytes read as UTF-8, as Buffer.toString does it: bad sequences become
    /// U+FFFD and a byte-order mark stays (and is refused).
    /// </summary>
    public static JsonNode? Parse(ReadOnlySpan<byte> utf8) => Parse(Utf8.Lenient.GetString(utf8));

    public static bool TryParse(ReadOnlySpan<byte> utf8, out JsonNode? value)
    {
        try
        {
            value = Parse(utf8);
            return true;
        }
        catch (Exception error) when (error is JsonException or InsufficientExecutionStackException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Response.json(): the body is decoded as UTF-8 with a leading byte-order mark dropped, then
    /// parsed.
    /// </summary>
    public static bool TryParseFetchJson(ReadOnlySpan<byte> body, out JsonNode? value) =>
        TryParse(body.StartsWith("\uFEFF"u8) ? body[3..] : body, out value);

    private static string Text(JsonValue value) =>
        value.TryGetValue(out string? text) ? text : JsonSerializer.Deserialize<string>(value.ToJsonString())!;

    private static void Write(StringBuilder builder, JsonNode? value, bool sorted)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        switch (value)
        {
            case JsonObject obj:
                builder.Append('{');
                var first = true;
                foreach (var key in sorted ? obj.Select(pair => pair.Key).Order(StringComparer.Ordinal) : OwnKeyOrder(obj))
                {
                    if (!first) builder.Append(',');
                    first = false;
                    Quote(builder, key);
                    builder.Append(':');
                    Write(builder, obj[key], sorted);
                }
                builder.Append('}');
                break;
            case JsonArray array:
                builder.Append('[');
                for (var i = 0; i < array.Count; i++)
                {
                    if (i > 0) builder.Append(',');
                    Write(builder, array[i], sorted);
                }
                builder.Append(']');
                break;
            case JsonValue scalar:
                switch (scalar.GetValueKind())
                {
                    case JsonValueKind.String: Quote(builder, Text(scalar)); break;
                    // NaN and the infinities are written as null, as JSON.stringify does.
                    case JsonValueKind.Number when Number(scalar) is var number && double.IsFinite(number): builder.Append(NumberToString(number)); break;
                    case JsonValueKind.True: builder.Append("true"); break;
                    case JsonValueKind.False: builder.Append("false"); break;
                    default: builder.Append("null"); break;
                }
                break;
            default:
                builder.Append("null");
                break;
        }
    }

    // V8 lists integer-index keys ("0" to "4294967294", no leading zeros) ascending, then the
    // other keys in insertion order.
    private static IEnumerable<string> OwnKeyOrder(JsonObject obj)
    {
        static bool IsIndex(string key) =>
            key.Length is > 0 and <= 10 && key.All(char.IsAsciiDigit) && (key == "0" || key[0] != '0') && ulong.Parse(key, CultureInfo.InvariantCulture) < uint.MaxValue;
        var keys = obj.Select(pair => pair.Key).ToList();
        return keys.Where(IsIndex).OrderBy(key => ulong.Parse(key, CultureInfo.InvariantCulture)).Concat(keys.Where(key => !IsIndex(key)));
    }

    /// <summary>
    /// The JSON grammar exactly as JSON.parse takes it (ECMA-404): only space, tab, CR and LF as
    /// whitespace, no comments, no trailing commas.
    /// </summary>
    private sealed class Reader(string text)
    {
        private int position;

        public JsonNode? Document()
        {
            var value = Value();
            SkipWhitespace();
            if (position < text.Length) throw Fail();
            return value;
        }

        private JsonException Fail() => new($"Unexpected token in JSON at position {position}");

        private void SkipWhitespace()
        {
            while (position < text.Length && text[position] is ' ' or '\t' or '\n' or '\r') position++;
        }

        private bool Take(char expected)
        {
            SkipWhitespace();
            if (position >= text.Length || text[position] != expected) return false;
            position++;
            return true;
        }

        private JsonNode? Value()
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            SkipWhitespace();
            if (position >= text.Length) throw Fail();
            switch (text[position])
            {
                case '{':
                    position++;
                    var obj = new JsonObject();
                    if (Take('}')) return obj;
                    do
                    {
                        SkipWhitespace();
                        var key = String();
                        if (!Take(':')) throw Fail();
                        // A repeated key overwrites the value in the first key's place.
                        obj[key] = Value();
                    } while (Take(','));
                    return Take('}') ? obj : throw Fail();
                case '[':
                    position++;
                    var array = new JsonArray();
                    if (Take(']')) return array;
                    do array.Add(Value()); while (Take(','));
                    return Take(']') ? array : throw Fail();
                case '"':
                    return JsonValue.Create(String());
                case 't':
                    Literal("true");
                    return JsonValue.Create(true);
                case 'f':
                    Literal("false");
                    return JsonValue.Create(false);
                case 'n':
                    Literal("null");
                    return null;
                default:
                    return JsonValue.Create(NumberValue());
            }
        }

        private void Literal(string word)
        {
            if (string.CompareOrdinal(text, position, word, 0, word.Length) != 0) throw Fail();
            position += word.Length;
        }

        private double NumberValue()
        {
            var start = position;
            if (position < text.Length && text[position] == '-') position++;
            if (position < text.Length && text[position] == '0') position++;
            else if (Digits() == 0) throw Fail();
            if (position < text.Length && text[position] == '.')
            {
                position++;
                if (Digits() == 0) throw Fail();
            }
            if (position < text.Length && text[position] is 'e' or 'E')
            {
                position++;
                if (position < text.Length && text[position] is '+' or '-') position++;
                if (Digits() == 0) throw Fail();
            }
            // Out-of-range exponents give Infinity or 0, as in JavaScript.
            return double.Parse(text.AsSpan(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private int Digits()
        {
            var start = position;
            while (position < text.Length && char.IsAsciiDigit(text[position])) position++;
            return position - start;
        }

        private string String()
        {
            if (position >= text.Length || text[position] != '"') throw Fail();
            position++;
            var builder = new StringBuilder();
            while (true)
            {
                if (position >= text.Length) throw Fail();
                var c = text[position++];
                if (c == '"') return builder.ToString();
                if (c < ' ') throw Fail();
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                if (position >= text.Length) throw Fail();
                switch (text[position++])
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u' when position + 4 <= text.Length && ushort.TryParse(text.AsSpan(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var unit):
                        builder.Append((char)unit);
                        position += 4;
                        break;
                    default: throw Fail();
                }
            }
        }
    }
}
