/*
 * Accepts a JSON array of one to four distinct strings, each a STUN URL made of a literal IPv4
 * address and a port.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Signal;

public static partial class NatProbeConfig
{
    public const string FeaturesHeader = "x-prirovia-kernel-features";
    public const string UrlsFeature = "nat-probe-urls-v1";

    [GeneratedRegex(@"^stun:((?:[0-9]{1,3}\.){3}[0-9]{1,3}):([1-9][0-9]{0,4})\z")]
    private static partial Regex StunPattern();

    public static bool ValidUrls(JsonNode? value)
    {
        // Duplicates are found by comparing each element's serialized JSON text.
        if (value is not JsonArray urls || urls.Count is < 1 or > 4 || urls.Select(JsJson.Stringify).Distinct(StringComparer.Ordinal).Count() != urls.Count) return false;
        return urls.All(node =>
        {
            var text = JsJson.Str(node);
            if (text is null) return false;
            var match = StunPattern().Match(text);
            // The pattern allows 1 to 5 digits with no leading zero, so the parse cannot overflow.
            // This check then caps the port at 65535, so 70000 fails.
            if (!match.Success || int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) > 65535) return false;
            var part = match.Groups[1].Value.Split('.');
            return part.All(octet => ParseOctet(octet) <= 255 && ParseOctet(octet).ToString(CultureInfo.InvariantCulture) == octet)
                && ParseOctet(part[0]) is > 0 and < 224 && ParseOctet(part[0]) != 127
                && match.Groups[1].Value != "169.254.169.254";
        });
    }

    internal static int ParseOctet(string part) => int.Parse(part, CultureInfo.InvariantCulture);
}
