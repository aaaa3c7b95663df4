/*
 * Converts UTF-16 strings to and from lists of Unicode code points, and applies code-point rules
 * to feedback text. Trim, NormalizeDetails and PublicIdentityText each call CodePoints, then
 * filter or count code points, then rebuild a string with FromCodePoints. Their limits therefore
 * count characters, not UTF-16 units. IsValidAddress works on UTF-16 chars, because it first
 * rejects anything outside printable ASCII. The small predicates are shared by these methods and
 * hold no state.
 */
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Feedback;

internal static class FeedbackText
{
    /// <summary>
    /// Joins a high surrogate and the low surrogate after it into one code point, then skips the
    /// second unit. An unpaired surrogate is kept as its own value. For example, "a😀" gives [0x61,
    /// 0x1F600].
    /// </summary>
    public static int[] CodePoints(string value)
    {
        var points = new List<int>(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            var unit = value[index];
            if (char.IsHighSurrogate(unit) && index + 1 < value.Length
                                        && char.IsLowSurrogate(value[index + 1]))
            {
                points.Add(char.ConvertToUtf32(unit, value[index + 1]));
                index++;
            }
            else
            {
                points.Add(unit);
            }
        }
        return [.. points];
    }

    /// <summary>
    /// Rebuilds text from the half-open range [start, end). Values below 0x10000, lone surrogates
    /// included, are written as one UTF-16 unit; higher values are written as a surrogate pair.
    /// </summary>
    public static string FromCodePoints(IReadOnlyList<int> values, int start, int end)
    {
        var builder = new System.Text.StringBuilder();
        for (var index = start; index < end; index++)
        {
            var value = values[index];
            if (value is >= 0xD800 and <= 0xDFFF or < 0x10000)
            {
                builder.Append((char)value);
            }
            else
            {
                builder.Append(char.ConvertFromUtf32(value));
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Whitespace that Trim and NormalizeDetails strip from both ends: tab, LF, space, no-break
    /// spaces, U+2000–U+200A, U+3000 and U+FEFF. CR is not in this set.
    /// </summary>
    public static bool IsTrimmable(int c) => c is 0x09 or 0x0A or 0x20 or 0xA0 or 0x1680
                                           or 0x202F or 0x205F or 0x3000 or 0xFEFF
                                           || c is >= 0x2000 and <= 0x200A;

    /// <summary>
    /// C0 controls, DEL and C1 controls. Tab and LF fall in this range, so a caller that wants to
    /// keep them must test for them first.
    /// </summary>
    public static bool IsDisallowedControl(int c) => c < 0x20 || c == 0x7F
                                                   || c is >= 0x80 and <= 0x9F;

    public static bool IsSurrogate(int c) => c is >= 0xD800 and <= 0xDFFF;

    public static bool IsAsciiAlphanumeric(int c) => c is >= '0' and <= '9'
                                                   or >= 'a' and <= 'z'
                                                   or >= 'A' and <= 'Z';

    public static bool IsAsciiLetter(int c) => c is >= 'a' and <= 'z'
                                             or >= 'A' and <= 'Z';

    /// <summary>
    /// Sums the UTF-8 size from code points without encoding. U+00E9 counts 2 bytes, U+1F600 counts
    /// 4, and a lone surrogate counts 3.
    /// </summary>
    public static int Utf8ByteLength(IEnumerable<int> values) => values.Sum(c => c < 0x80 ? 1
        : c < 0x800 ? 2
        : c < 0x10000 ? 3
        : 4);

    public static string Trim(string value)
    {
        var c = CodePoints(value);
        var start = 0;
        var end = c.Length;
        while (start < end && IsTrimmable(c[start])) start++;
        while (end > start && IsTrimmable(c[end - 1])) end--;
        return FromCodePoints(c, start, end);
    }

    public static string NormalizeDetails(string raw)
    {
        var input = CodePoints(raw);
        var cleaned = new List<int>(input.Length);
        for (var index = 0; index < input.Length; index++)
        {
            var c = input[index];
            if (c == 0x0D)
            {
                if (index + 1 >= input.Length || input[index + 1] != 0x0A)
                {
                    cleaned.Add(0x0A);
                }
            }
            else if (c is 0x2028 or 0x2029)
            {
                cleaned.Add(0x0A);
            }
            else if (IsSurrogate(c))
            {
                cleaned.Add(0xFFFD);
            }
            else if (c is 0x09 or 0x0A)
            {
                cleaned.Add(c);
            }
            else if (!IsDisallowedControl(c))
            {
                cleaned.Add(c);
            }
        }
        var start = 0;
        var end = cleaned.Count;
        while (start < end && IsTrimmable(cleaned[start])) start++;
        while (end > start && IsTrimmable(cleaned[end - 1])) end--;
        return FromCodePoints(cleaned, start, end);
    }

    public static bool IsValidAddress(
        string value,
        bool strict,
        int maxLength = 254,
        int localMax = 64,
        int domainMax = 253)
    {
        if (value.Length == 0 || value.Length > maxLength)
        {
            return false;
        }
        foreach (var c in value)
        {
            if (c is < '!' or > '~') return false;
        }
        var first = value.IndexOf('@');
        if (first <= 0 || first != value.LastIndexOf('@')) return false;
        var local = value[..first];
        var domain = value[(first + 1)..];
        if (local.Length > localMax) return false;
        if (local.StartsWith('.') || local.EndsWith('.')
            || local.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }
        const string AtextSymbols = "!#$%&'*+/=?^_`{|}~-";
        foreach (var c in local)
        {
            var accepted = IsAsciiAlphanumeric(c) || c == '.'
                ? true
                : strict
                    ? c is '-' or '_'
                    : AtextSymbols.Contains(c);
            if (!accepted) return false;
        }
        if (strict && (!IsAsciiAlphanumeric(local[0]) || !IsAsciiAlphanumeric(local[^1])))
        {
            return false;
        }
        if (domain.Length == 0 || domain.Length > domainMax) return false;
        var labels = domain.Split('.');
        if (labels.Length < 2) return false;
        foreach (var label in labels)
        {
            if (label.Length == 0 || label.Length > 63 || label.StartsWith('-')
                || label.EndsWith('-'))
            {
                return false;
            }
            foreach (var c in label)
            {
                if (!IsAsciiAlphanumeric(c) && c != '-') return false;
            }
        }
        var tld = labels[^1];
        return tld.Length > 1 && tld.All(c => IsAsciiLetter(c))
            || (!strict && tld.Length >= 5 && tld[..4].ToLowerInvariant() == "xn--");
    }

    /// <summary>
    /// Returns the trimmed text, or null if the text is empty or longer than maxCodePoints. It also
    /// returns null if the text holds controls, lone surrogates, '@' or line separators, a run of
    /// 16 ASCII letters or digits, or a UUID-shaped substring. "Windows 11" passes;
    /// "abcdefghijklmnop" does not.
    /// </summary>
    public static string? PublicIdentityText(string? raw, int maxCodePoints, int? rawMaxLength = null)
    {
        if (raw is null || rawMaxLength is { } maxLength && raw.Length > maxLength)
        {
            return null;
        }
        var value = Trim(raw);
        var c = CodePoints(value);
        if (c.Length == 0 || c.Length > maxCodePoints)
        {
            return null;
        }
        var token = 0;
        foreach (var point in c)
        {
            if (IsDisallowedControl(point) || IsSurrogate(point)
                                    || point is '@' or 0x2028 or 0x2029)
            {
                return null;
            }
            token = IsAsciiAlphanumeric(point) ? token + 1 : 0;
            if (token >= 16)
            {
                return null;
            }
        }
        return UuidLike.IsMatch(value) ? null : value;
    }

    /// <summary>
    /// The pattern has no anchors, so it matches a UUID anywhere in the text, in either case.
    /// </summary>
    private static readonly Regex UuidLike = new(
        @"[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}",
        RegexOptions.CultureInvariant);
}
