using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Xunit;

namespace Prirovia.Desktop.Tests.Protocol;

public class JsJsonTests
{
    [Fact]
    public void NumbersPrintAsJavaScriptDoes()
    {
        Assert.Equal("[1e+21,100000000000000000000,0.30000000000000004,0,1e-7,0.000001,1.5e-7,5e-324,12345678901234567000,null]",
            JsJson.Stringify(new JsonArray(1e21, 1e20, 0.1 + 0.2, -0.0, 1e-7, 1e-6, 1.5e-7, 5e-324, JsJson.Parse("12345678901234567890"), double.NaN)));
    }

    [Fact]
    public void StringsEscapeAsJsonStringifyDoes()
    {
        Assert.Equal("\"\\ud800a\\udc00😀é\u2028\u007f\\u0001\\u001f\\b\\t\\n\\f\\r\\\"\\\\/\"",
            JsJson.Stringify("\ud800a\udc00😀é\u2028\u007f\u0001\u001f\b\t\n\f\r\"\\/"));
        // A lone surrogate escape reads back as the same text.
        Assert.Equal("\ud800", JsJson.Str(JsJson.Parse("\"\\ud800\"")));
    }

    [Fact]
    public void CanonicalSortsKeysAtEveryDepth()
    {
        var value = JsJson.Parse("{\"b\":1,\"a\":{\"d\":[2,{\"f\":1,\"e\":0}],\"c\":null},\"B\":2,\"é\":3,\"10\":4,\"2\":5,\"b\":6}");
        Assert.Equal("{\"10\":4,\"2\":5,\"B\":2,\"a\":{\"c\":null,\"d\":[2,{\"e\":0,\"f\":1}]},\"b\":6,\"é\":3}", JsJson.Canonical(value));
        // Stringify keeps JavaScript's own-key order: index keys first, then insertion order.
        Assert.Equal("{\"2\":5,\"10\":4,\"b\":6,\"a\":{\"d\":[2,{\"f\":1,\"e\":0}],\"c\":null},\"B\":2,\"é\":3}", JsJson.Stringify(value));
    }

    [Fact]
    public void SafeIntegersStopAtTwoToThe53MinusOne()
    {
        Assert.True(JsJson.IsSafeInteger(9007199254740991) && JsJson.IsSafeInteger(-9007199254740991) && JsJson.IsSafeInteger(-0.0));
        Assert.False(JsJson.IsSafeInteger(9007199254740992) || JsJson.IsSafeInteger(1.5) || JsJson.IsSafeInteger(double.NaN)
            || JsJson.IsSafeInteger(double.PositiveInfinity) || JsJson.IsSafeInteger(null));
    }

    [Fact]
    public void IsoDatesRoundTrip()
    {
        foreach (var text in new[] { "2024-02-29T23:59:59.999Z", "1969-12-31T23:59:59.999Z", "+275760-09-13T00:00:00.000Z", "-000001-01-01T00:00:00.000Z" })
            Assert.Equal(text, JsDate.ToIsoString(JsDate.Parse(text)));
        Assert.Equal(Date("2024-01-02T02:04:05.678Z"), JsDate.Parse("2024-01-02T03:04:05.6789+01:00"));
        Assert.Equal(Date("2024-01-02T00:00:00.000Z"), JsDate.Parse("2024-01-02"));
        Assert.True(double.IsNaN(JsDate.Parse("+275760-09-13T00:00:00.001Z")) && double.IsNaN(JsDate.Parse("2024-13-01")));
        Assert.Null(JsDate.FixedTime("2024-01-02T03:04:05Z"));
        Assert.Throws<ArgumentOutOfRangeException>(() => JsDate.ToIsoString(double.NaN));

        static double Date(string text) => DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture).ToUnixTimeMilliseconds();
    }
}
