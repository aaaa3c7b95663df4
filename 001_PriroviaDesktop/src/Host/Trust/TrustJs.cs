/*
 * Reproduces JavaScript value rules over System.Text.Json nodes for the trust store. It covers
 * pretty printing with JavaScript key order, object spread and assign with deep copies, strict
 * equality, number and string coercion, and whitespace trimming. It also holds format checks for
 * ids, timestamps, display names and public keys. Pretty produces the text that TrustFileSystem
 * writes, and the coercion helpers chain through JsTrim and StringToNumber. The public-key checks
 * combine a base64 round trip, DER parsing and a SHA-256 fingerprint.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Crypto;

namespace Prirovia.Desktop.Host.Trust;

/// <summary>
/// JavaScript runtime value semantics used by the host trust store.
///
/// The stores are deliberately tolerant of malformed values for source compatibility: objects are
/// JsonObject, variable untyped arrays are JsonArray, and both missing properties and JSON null read as
/// C# null (presence is checked separately). This is not a general JavaScript interpreter.
/// </summary>
internal static partial class TrustJs
{
    public static string Pretty(JsonNode? value)
    {
        StringBuilder builder = new();
        WritePretty(builder, value, "");
        return builder.ToString();
    }

    /// <summary>
    /// Recurses with the indent two spaces deeper at each level; empty containers print as {} or
    /// [], and scalars and null go through JsJson.Stringify.
    /// </summary>
    private static void WritePretty(StringBuilder builder, JsonNode? value, string indent)
    {
        if (value is JsonObject obj)
        {
            List<string> keys = [.. OwnKeyOrder(obj.Select(pair => pair.Key))];
            if (keys.Count == 0) { builder.Append("{}"); return; }
            string child = indent + "  ";
            builder.Append("{\n");
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) builder.Append(",\n");
                builder.Append(child);
                JsJson.Quote(builder, keys[i]);
                builder.Append(": ");
                WritePretty(builder, obj[keys[i]], child);
            }
            builder.Append('\n').Append(indent).Append('}');
        }
        else if (value is JsonArray arr)
        {
            if (arr.Count == 0) { builder.Append("[]"); return; }
            string child = indent + "  ";
            builder.Append("[\n");
            for (int i = 0; i < arr.Count; i++)
            {
                if (i > 0) builder.Append(",\n");
                builder.Append(child);
                WritePretty(builder, arr[i], child);
            }
            builder.Append('\n').Append(indent).Append(']');
        }
        else
        {
            builder.Append(JsJson.Stringify(value));
        }
    }

    // V8 orders integer-index keys numerically, then all other keys by insertion.
    private static IEnumerable<string> OwnKeyOrder(IEnumerable<string> keys)
    {
        // Example: keys b, 10, 2, a come out as 2, 10, b, a, because numeric keys sort by value
        // and the rest keep insertion order.
        List<string> ordered = [.. keys];
        List<string> indexed = [.. ordered.Where(IsArrayIndex).OrderBy(key => uint.Parse(key, CultureInfo.InvariantCulture))];
        List<string> named = [.. ordered.Where(key => !IsArrayIndex(key))];
        return indexed.Concat(named);
    }

    private static bool IsArrayIndex(string key)
    {
        // Accepts only canonical decimal integers below 4294967295: "0" and "42" pass, while
        // "007", "-1", "" and "4294967295" fail. The 10-digit cap keeps the ulong parse from
        // overflowing.
        int n = key.Length;
        if (n == 0 || n > 10 || !key.All(char.IsAsciiDigit)) return false;
        if (key != "0" && key[0] == '0') return false;
        return ulong.Parse(key, CultureInfo.InvariantCulture) < 4294967295UL;
    }

    public static JsonObject Spread(params JsonObject?[] sources)
    {
        // Later sources win on duplicate keys and null sources are skipped. Each value is
        // deep-cloned because a JsonNode can belong to only one parent.
        JsonObject result = [];
        foreach (JsonObject? source in sources)
            if (source is not null)
                foreach (var (key, value) in source.ToList())
                    result[key] = value?.DeepClone();
        return result;
    }

    public static void Assign(JsonObject target, JsonObject source)
    {
        // Keys that are absent from source stay on target. Assigning an object to itself returns
        // at once and leaves it unchanged.
        if (ReferenceEquals(target, source)) return;
        foreach (var (key, value) in source.ToList()) target[key] = value?.DeepClone();
    }

    public static JsonObject Clone(JsonObject value) => (JsonObject)value.DeepClone();

    public static bool Has(JsonObject obj, string key) => obj.ContainsKey(key);

    /// <summary>
    /// Has is true for any present key, null or not, while IsNull is true only for a present key
    /// holding null, so a missing key gives false.
    /// </summary>
    public static bool IsNull(JsonObject obj, string key) => obj.TryGetPropertyValue(key, out JsonNode? value) && value is null;

    public static bool StrEq(JsonNode? node, string text) => text is not null && JsJson.Str(node) == text;

    public static bool StrictEquals(JsonNode? left, JsonNode? right)
    {
        // Two nulls are equal, and one null is never equal to a value. Objects and arrays compare
        // by reference, as JS === does for objects.
        if (left is null || right is null) return left is null && right is null;
        if (left is not JsonValue leftValue || right is not JsonValue rightValue) return ReferenceEquals(left, right);
        JsonValueKind kind = leftValue.GetValueKind();
        // When both kinds are True, or both are False, the booleans are already equal. Any other
        // kind, such as Null, compares false.
        if (kind != rightValue.GetValueKind()) return false;
        return kind switch
        {
            JsonValueKind.String => leftValue.GetValue<string>() == rightValue.GetValue<string>(),
            // In the supported dataset, JSON numbers are C# doubles and match JS Number===.
            JsonValueKind.Number => JsJson.Number(leftValue) == JsJson.Number(rightValue),
            JsonValueKind.True or JsonValueKind.False => true,
            _ => false,
        };
    }

    public static bool Includes(JsonNode? array, string needle) => array is JsonArray values && values.Any(item => JsJson.Str(item) == needle);

    public static bool HasUniqueStrings(JsonArray values)
    {
        // An empty array passes. Any item for which JsJson.Str gives null fails the whole check,
        // and so does any ordinal duplicate.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonNode? item in values)
        {
            string? text = JsJson.Str(item);
            if (text is null || !seen.Add(text)) return false;
        }
        return true;
    }

    public static bool HasUniqueStrings(IEnumerable<string> values)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string value in values) if (value is null || !seen.Add(value)) return false;
        return true;
    }

    public static JsonArray StringArray(IEnumerable<string> values) => new(values.Select(value => JsonValue.Create(value)).ToArray());

    [GeneratedRegex(@"[\u0000-\u001f\u007f]")] private static partial Regex ControlPattern();
    /// <summary>
    /// \z anchors at the true end, so a trailing newline fails where $ would let it pass. The
    /// base64 pattern checks the alphabet and allows up to two '=', but it does not check the
    /// length.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]+={0,2}\z")] public static partial Regex Base64Pattern();
    /// <summary>
    /// 43 symbols is the unpadded length of 32 bytes, which is the SHA-256 size that Fingerprint
    /// encodes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{43}\z")] public static partial Regex FingerprintPattern();
    [GeneratedRegex(@"^device_[A-Za-z0-9_-]{8,80}\z")] public static partial Regex DeviceIdPattern();
    [GeneratedRegex(@"^account_[A-Za-z0-9_-]{8,80}\z")] public static partial Regex AccountIdPattern();

    public static bool IsBoundedText(JsonNode? value, int maximumLength = 160)
    {
        string? text = JsJson.Str(value);
        return text is not null && IsBoundedText(text, maximumLength);
    }

    /// <summary>
    /// Length is counted in UTF-16 code units. Empty text fails, and so does text containing any C0
    /// control character or DEL.
    /// </summary>
    public static bool IsBoundedText(string? text, int maximumLength = 160)
        => text is not null && text.Length > 0 && text.Length <= maximumLength && !ControlPattern().IsMatch(text);

    /// <summary>
    /// Only a string that is exactly the toISOString form of its own instant passes, so
    /// "2024-01-01" or an offset time fails.
    /// </summary>
    public static bool IsIsoTimestamp(JsonNode? value) => Account.AccountRules.IsIso(value);

    /// <summary>
    /// A missing key fails, while a present null passes.
    /// </summary>
    public static bool IsNullableIsoTimestamp(JsonObject obj, string key)
        => obj.TryGetPropertyValue(key, out JsonNode? value) && (value is null || IsIsoTimestamp(value));

    /// <summary>
    /// When present is false, the pattern is tested against the literal "undefined", the string JS
    /// gives for a missing value.
    /// </summary>
    public static bool RegexTest(Regex pattern, JsonNode? value, bool present = true)
        => pattern.IsMatch(present ? JsJson.JsString(value) : "undefined");

    public static string JsStringOf(JsonObject obj, string key)
        => obj.TryGetPropertyValue(key, out JsonNode? value) ? JsJson.JsString(value) : "undefined";

    // Mirrors sanitization plus controlPattern/String.prototype.trim semantics.
    public static string SafeDisplayName(string value)
    {
        string trimmed = JsTrim(ControlPattern().Replace(value, " "));
        // JS split(/\s+/), not regex .NET whitespace.
        StringBuilder collapsed = new(trimmed.Length);
        bool whitespace = false;
        foreach (char c in trimmed)
            if (IsJsWhitespace(c))
            {
                if (!whitespace) collapsed.Append(' ');
                whitespace = true;
            }
            else
            {
                collapsed.Append(c);
                whitespace = false;
            }
        string text = collapsed.ToString();
        StringBuilder output = new();
        int chars = 0;
        // chars counts code points, so at most 64 are kept. A surrogate pair uses one count but
        // two code units, so the output can reach 128 code units.
        for (int i = 0; i < text.Length && chars < 64; i++, chars++)
        {
            output.Append(text[i]);
            // JS String.prototype.slice takes UTF-16 code-unit positions.
            // Do not split surrogate pairs while producing display names.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                output.Append(text[++i]);
        }
        // Input made only of controls or whitespace ends up empty and gets the fixed fallback
        // name.
        return output.Length > 0 ? output.ToString() : "AI Coding Device";
    }

    /// <summary>
    /// Unlike char.IsWhiteSpace, this set includes U+FEFF and excludes U+0085.
    /// </summary>
    public static bool IsJsWhitespace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00a0' or '\u1680' or >= '\u2000' and <= '\u200a' or '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000' or '\ufeff';

    public static string JsTrim(string value)
    {
        int start = 0;
        int end = value.Length;
        while (start < end && IsJsWhitespace(value[start])) start++;
        while (end > start && IsJsWhitespace(value[end - 1])) end--;
        // Input made only of whitespace yields an empty string.
        return value[start..end];
    }

    /// <summary>
    /// A missing key reads as undefined and gives NaN, whereas a present JSON null gives 0 in the
    /// overload below.
    /// </summary>
    public static double ToNumber(JsonObject obj, string key)
        => obj.TryGetPropertyValue(key, out JsonNode? value) ? ToNumber(value) : double.NaN;

    // Number(JsonNode?) as used by numericOption/assertNumberInRange.
    public static double ToNumber(JsonNode? value) => value switch
    {
        null => 0,
        JsonObject => double.NaN,
        JsonArray array => StringToNumber(JsJson.JsString(array)),
        JsonValue constant => constant.GetValueKind() switch
        {
            JsonValueKind.Number => JsJson.Number(constant),
            JsonValueKind.String => StringToNumber(constant.GetValue<string>()),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => 0,
        },
        _ => double.NaN,
    };

    // JS StringToNumber/TrimWhitespace. Not decimal.TryParse, which accepts currency/''/whitespace variants.
    [GeneratedRegex(@"^[+-]?(?:Infinity|(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][+-]?[0-9]+)?)\z")]
    private static partial Regex DecimalLiteral();

    public static double StringToNumber(string text)
    {
        string value = JsTrim(text);
        // Empty text, or text made only of whitespace, gives 0, as JS Number("") does.
        if (value.Length == 0) return 0;
        // Only bounded integer-radix prefixes.
        if (value.Length > 2 && value[0] == '0' && value[1] is 'B' or 'O' or 'X' or 'b' or 'o' or 'x')
        {
            // Example: "0x1F" gives 1*16 + 15 = 31. A sign is not allowed before the prefix, so
            // "-0x10" falls through to the decimal check and yields NaN; "0x" alone is too short
            // for this branch and also yields NaN there.
            int radix = value[1] is 'X' or 'x' ? 16 : value[1] is 'O' or 'o' ? 8 : 2;
            double result = 0;
            foreach (char c in value[2..])
            {
                // Characters other than ASCII letters and digits map to 99, which exceeds every
                // radix and forces NaN.
                int digit = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? char.ToLowerInvariant(c) - 'a' + 10 : 99;
                if (digit >= radix) return double.NaN;
                result = result * radix + digit;
            }
            return result;
        }
        // Accepts forms such as "1.", ".5", "-2e3" and "+Infinity"; anything else, including
        // "1,000" or "NaN", gives NaN.
        if (!DecimalLiteral().IsMatch(value)) return double.NaN;
        // Infinity is mapped directly rather than through double.Parse.
        if (value.EndsWith("Infinity", StringComparison.Ordinal)) return value[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public static bool IsParsableSpki(byte[] der)
    {
        // The checks stand independently, and the first match returns true. Non-null results from
        // the Curve25519Ct helpers come first, then two fixed-length DER forms matched by prefix,
        // then RSA, ECDSA and DSA imports.
        if (Curve25519Ct.Ed25519RawFromSpki(der) is not null || Curve25519Ct.X25519RawFromSpki(der) is not null) return true;
        if (der.Length == 69 && der.AsSpan().StartsWith(Convert.FromHexString("3043300506032b6571033a00"))) return true;
        if (der.Length == 68 && der.AsSpan().StartsWith(Convert.FromHexString("3042300506032b656f033900"))) return true;
        // An import counts only if it consumes every byte, so trailing data after a valid key is
        // rejected for that algorithm. A failed import just moves on to the next attempt.
        try { using RSA rsa = RSA.Create(); rsa.ImportSubjectPublicKeyInfo(der, out int read); if (read == der.Length) return true; }
        catch (CryptographicException) { }
        try { using ECDsa ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(der, out int read); if (read == der.Length) return true; }
        catch (CryptographicException) { }
        // DSA may also be unsupported on the platform, and that is likewise treated as no match.
        try { using DSA dsa = DSA.Create(); dsa.ImportSubjectPublicKeyInfo(der, out int read); if (read == der.Length) return true; }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException) { }
        return false;
    }
    /// <summary>
    /// The SHA-256 digest is encoded by NodeBase64.EncodeUrl, and FingerprintPattern checks the
    /// resulting text.
    /// </summary>
    public static string Fingerprint(ReadOnlySpan<byte> der) => NodeBase64.EncodeUrl(SHA256.HashData(der));
    public static bool PublicKeyMatchesFingerprint(JsonNode? publicKeySpkiBase64, JsonNode? fingerprint)
    {
        string? encoded = JsJson.Str(publicKeySpkiBase64);
        // Rejects before any decoding when the key text is not 32 to 512 characters long or the
        // stored fingerprint is missing or malformed.
        if (encoded is null || encoded.Length is < 32 or > 512 || JsJson.Str(fingerprint) is not { } stored || !FingerprintPattern().IsMatch(stored)) return false;
        byte[] der = NodeBase64.Decode(encoded);
        // Node's strict base64 regex accepts the short final group forms and ignores
        // their unused low bits; re-encoding normalizes that exact distinction.
        if (Convert.ToBase64String(der) != encoded || !IsParsableSpki(der)) return false;
        // The recomputed fingerprint is compared with the stored one by ordinal string equality.
        return Fingerprint(der) == stored;
    }
}
