/*
 * Pretty-prints a JsonNode tree with two-space indentation and one entry per line. Object keys
 * follow JavaScript's own-property order: integer-like keys first in ascending numeric order, then
 * the remaining keys in insertion order. Empty objects and arrays print as {} and []. Scalars and
 * null go to JsJson.Stringify.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public static class JsJsonIndented {
    public static string Stringify(JsonNode? value) {
        var builder = new StringBuilder();
        Write(builder, value, 0);
        return builder.ToString();
    }

    /// <summary>
    /// Two spaces per nesting level.
    /// </summary>
    static void Indent(StringBuilder builder, int level) {
        builder.Append(' ', level * 2);
    }

    /// <summary>
    /// Recurses with level as the container's depth. Entries are indented at level+1 and the
    /// closing bracket at level, with no trailing comma before it.
    /// </summary>
    static void Write(StringBuilder builder, JsonNode? value, int level) {
        if (value is JsonObject obj) {
            var keys = OwnKeyOrder(obj.Select(pair => pair.Key)).ToList();
            if (keys.Count == 0) {
                builder.Append("{}");
                return;
            }
            builder.Append("{\n");
            for (var index = 0; index < keys.Count; index++) {
                if (index > 0) {
                    builder.Append(",\n");
                }
                Indent(builder, level + 1);
                JsJson.Quote(builder, keys[index]);
                builder.Append(": ");
                Write(builder, obj[keys[index]], level + 1);
            }
            builder.Append('\n');
            Indent(builder, level);
            builder.Append('}');
            return;
        }
        if (value is JsonArray array) {
            if (array.Count == 0) {
                builder.Append("[]");
                return;
            }
            builder.Append("[\n");
            for (var index = 0; index < array.Count; index++) {
                if (index > 0) {
                    builder.Append(",\n");
                }
                Indent(builder, level + 1);
                Write(builder, array[index], level + 1);
            }
            builder.Append('\n');
            Indent(builder, level);
            builder.Append(']');
            return;
        }
        builder.Append(JsJson.Stringify(value));
    }

    /// <summary>
    /// For keys "b", "10", "2", "a" the order becomes "2", "10", "b", "a". Index keys are sorted
    /// numerically, not as text.
    /// </summary>
    static IEnumerable<string> OwnKeyOrder(IEnumerable<string> keys) {
        var list = keys.ToList();
        IEnumerable<string> Indices() {
            return list.Where(IsArrayIndex).OrderBy(key => uint.Parse(key, CultureInfo.InvariantCulture)).ToList();
        }
        return Indices().Concat(list.Where(key => !IsArrayIndex(key)));
    }

    /// <summary>
    /// Accepts a canonical decimal below uint.MaxValue (4294967295): "01" fails on its leading zero
    /// and "4294967295" fails the bound. The 10-character cap keeps ulong.Parse from overflowing.
    /// </summary>
    static bool IsArrayIndex(string key) {
        return key.Length > 0 && key.Length <= 10 && key.All(char.IsAsciiDigit) && (key == "0" || key[0] != '0') && ulong.Parse(key, CultureInfo.InvariantCulture) < uint.MaxValue;
    }
}
