using System.Linq;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host;

/// <summary>
/// The JavaScript/ECMAScript behaviours the remote-control protocol states but a C# host has no
/// built-in for: ECMAScript whitespace, UTF-8 byte lengths and rounding.
/// </summary>
internal static class HostJs
{
    /// The ECMAScript StrWhiteSpaceChar set (WhiteSpace ∪ LineTerminator), which is also the exact
    /// set JavaScript's String.prototype.trim removes. Spelled out because .NET's Trim() uses a
    /// different set — e.g. it treats U+0085 NEXT LINE as whitespace.
    public static readonly char[] Whitespace = new int[]
    {
        0x0009, 0x000A, 0x000B, 0x000C, 0x000D, 0x0020, 0x00A0, 0x1680,
        0x2000, 0x2001, 0x2002, 0x2003, 0x2004, 0x2005, 0x2006, 0x2007,
        0x2008, 0x2009, 0x200A, 0x2028, 0x2029, 0x202F, 0x205F, 0x3000,
        0xFEFF,
    }.Select(code => (char)code).ToArray();

    public static string TrimEnd(string value) => value.TrimEnd(Whitespace);
    public static string Trim(string value) => value.Trim(Whitespace);

    /// Length in UTF-8 bytes.
    public static int ByteLength(string text) => System.Text.Encoding.UTF8.GetByteCount(text);

    /// ECMAScript Math.round: half up, where .NET's default rounds to even.
    public static double Round(double value) => Math.Floor(value + 0.5);

    public static bool TryParse(string text, out System.Text.Json.Nodes.JsonNode? value)
    {
        // Any parse failure is reported as false with a null value, never thrown.
        try { value = JsJson.Parse(text); return true; }
        catch { value = null; return false; }
    }

    public static bool Exact(System.Text.Json.Nodes.JsonObject value, IEnumerable<string> keys)
        => JsJson.HasExactKeys(value, keys.ToArray());

    /// Matches a JSON string or number scalar by value; nothing else matches.
    public static bool Is(System.Text.Json.Nodes.JsonNode node, string text) => JsJson.Str(node) == text;
    public static bool Is(System.Text.Json.Nodes.JsonNode node, double number) => JsJson.Num(node) == number;
}
