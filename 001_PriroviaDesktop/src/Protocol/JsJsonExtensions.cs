using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Protocol;

/// <summary>
/// The typeof reads of <see cref="JsJson"/> as calls on a node (<c>node.Str()</c>). They live
/// apart because <c>using static JsJson</c> does not bring extension methods in as plain calls,
/// and those files call <c>Str(node)</c>.
/// </summary>
public static class JsJsonExtensions
{
    public static string? Str(this JsonNode? value) => JsJson.Str(value);

    public static double? Num(this JsonNode? value) => JsJson.Num(value);

    public static bool? Bool(this JsonNode? value) => JsJson.Bool(value);
}
