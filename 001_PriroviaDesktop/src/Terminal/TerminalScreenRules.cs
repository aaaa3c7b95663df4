/*
 * Parses terminal screen frames from JSON and turns styled runs into CSS colors, classes and
 * display text. It also measures text in code points and cells, sizes the viewport and maps key
 * events to input items. TerminalFrame.From reads a frame, fills defaults for missing fields, and
 * hands each run list to ParseRuns. Style resolves a run's attribute bits and color numbers
 * through Color. CodePoints, CodePointAt and CellWidth measure text by Unicode scalar rather than
 * UTF-16 unit.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Terminal;

public sealed record TerminalFrame(string? State,
                                    double? ExitCode,
                                    int Cols,
                                    int Rows,
                                    TerminalCursor Cursor,
                                    bool Full,
                                    bool HistoryReset,
                                    IReadOnlyList<TerminalLine> Lines,
                                    IReadOnlyList<IReadOnlyList<TerminalRun>> Scrollback)
{
    /// <summary>
    /// Fills defaults for missing fields: any state other than "exited" becomes "running", size
    /// falls back to 80 by 24, and an absent cursor is 0,0 and hidden. Entries in lines that are
    /// not objects are skipped, and a line without y gets NaN.
    /// </summary>
    public static TerminalFrame From(JsonObject value)
    {
        var cursor = value["cursor"] as JsonObject;
        var state = JsJson.Str(value["state"]) == "exited" ? "exited" : "running";
        var exit = JsJson.Num(value["exitCode"]);
        var cols = (int)(JsJson.Num(value["cols"]) ?? 80);
        var rows = (int)(JsJson.Num(value["rows"]) ?? 24);
        var nextCursor = new TerminalCursor((int)(JsJson.Num(cursor?["x"]) ?? 0),
                                            (int)(JsJson.Num(cursor?["y"]) ?? 0),
                                            JsJson.Bool(cursor?["visible"]) ?? false);
        var full = JsJson.Bool(value["full"]) == true;
        var historyReset = JsJson.Bool(value["historyReset"]) == true;
        var lines = value["lines"] is not JsonArray lineArray
            ? new List<TerminalLine>()
            : lineArray.OfType<JsonObject>().Select(line => new TerminalLine(JsJson.Num(line["y"]) ?? double.NaN,
                                                                             ParseRuns(line["runs"]))).ToList();
        // Unlike lines, every scrollback entry is kept, because ParseRuns turns a non-array entry
        // into an empty row.
        var scrollback = value["scrollback"] is not JsonArray history
            ? new List<IReadOnlyList<TerminalRun>>()
            : history.Select(ParseRuns).ToList();
        return new TerminalFrame(state, exit, cols, rows, nextCursor, full, historyReset, lines, scrollback);
    }

    /// <summary>
    /// Each run is read from an array laid out as text, foreground, background and attribute bits.
    /// Missing text becomes empty, missing colors become -1, which Color turns into null (the theme
    /// default), and missing attributes become 0. Entries that are not arrays are skipped.
    /// </summary>
    internal static IReadOnlyList<TerminalRun> ParseRuns(JsonNode? node)
    {
        if (node is not JsonArray runs)
        {
            return new List<TerminalRun>();
        }

        return runs.OfType<JsonArray>().Select(run => new TerminalRun(JsJson.Str(run[0]) ?? "",
                                                                      (int)(JsJson.Num(run[1]) ?? -1),
                                                                      (int)(JsJson.Num(run[2]) ?? -1),
                                                                      (int)(JsJson.Num(run[3]) ?? 0))).ToList();
    }
}

public sealed record TerminalRunStyle(string Text,
                                       string? Color,
                                       string? Background,
                                       IReadOnlyList<string> Classes);

public static class TerminalScreenRules
{
    /// <summary>
    /// These are attribute bit flags, except Truecolor, which is a threshold: color values at or
    /// above 1 &lt;&lt; 24 carry 24-bit RGB in their low bits.
    /// </summary>
    public const int Bold = 0x01, Dim = 0x02, Italic = 0x04, Underline = 0x08, Inverse = 0x10, Strike = 0x20, Hidden = 0x40, Truecolor = 1 << 24;
    public const int RetainedScrollback = 1000;
    public const string TerminalBg = "var(--terminal-bg)";
    public const string TerminalText = "var(--terminal-text)";

    /// <summary>
    /// Maps browser key names to protocol key names, compared case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
    {
        ["Enter"] = "enter", ["Tab"] = "tab", ["Backspace"] = "backspace", ["Escape"] = "escape",
        ["ArrowUp"] = "up", ["ArrowDown"] = "down", ["ArrowLeft"] = "left", ["ArrowRight"] = "right",
        ["Home"] = "home", ["End"] = "end", ["PageUp"] = "pageUp", ["PageDown"] = "pageDown",
        ["Delete"] = "delete", ["Insert"] = "insert",
    };

    /// <summary>
    /// Color handles 256-color indexes and truecolor. For example, 196 gives c = 180 and levels 5,
    /// 0, 0, so rgb(255, 0, 0). The value 244 gives the grey 8 + 12 * 10 = 128. The value (1
    /// &lt;&lt; 24) | 0x336699 gives rgb(51, 102, 153). Non-integers, negatives and values from 256
    /// up to 1 &lt;&lt; 24 give null.
    /// </summary>
    public static string? Color(double value)
    {
        // Maps cube steps 0 to 5 to 0, 95, 135, 175, 215 and 255.
        static long level(long n) => n == 0 ? 0 : 55 + n * 40;
        if (!JsJson.IsSafeInteger(value) || value < 0)
        {
            return null!;
        }
        var number = (long)value;
        if (number >= Truecolor)
        {
            var rgb = number & 0xffffff;
            return $"rgb({rgb >> 16 & 255}, {rgb >> 8 & 255}, {rgb & 255})";
        }
        if (number < 16)
        {
            return $"var(--term-{number})";
        }
        if (number < 232)
        {
            var c = number - 16; return $"rgb({level(c / 36)}, {level(c / 6 % 6)}, {level(c % 6)})";
        }
        if (number < 256)
        {
            var g = 8 + (number - 232) * 10; return $"rgb({g}, {g}, {g})";
        }
        return null!;
    }

    public static TerminalRunStyle Style(TerminalRun run)
    {
        var foreground = run.Fg;
        // Bold brightens the eight base colors into 8 to 15, so 1 becomes 9.
        if ((run.Attrs & Bold) != 0 && foreground >= 0 && foreground < 8)
        {
            foreground += 8;
        }
        var color = Color(foreground);
        var background = Color(run.Bg);
        // When colors are swapped, a null side is replaced by the theme background or text
        // variable. Without this, an inverse run on default colors would lose its swap.
        if ((run.Attrs & Inverse) != 0)
        {
            (color, background) = (background ?? TerminalBg, color ?? TerminalText);
        }
        var classes = new List<string>();
        if ((run.Attrs & Dim) != 0) classes.Add("terminal-run-dim");
        if ((run.Attrs & Italic) != 0) classes.Add("terminal-run-italic");
        if ((run.Attrs & Underline) != 0) classes.Add("terminal-run-underline");
        if ((run.Attrs & Strike) != 0) classes.Add("terminal-run-strike");
        // Hidden text becomes one space per code point, so a surrogate pair yields one space, not
        // two.
        return new TerminalRunStyle((run.Attrs & Hidden) != 0 ? new string(' ', CodePoints(run.Text).Count) : run.Text, color, background, classes);
    }

    /// <summary>
    /// Keeps a valid surrogate pair as one element and a lone surrogate as its own element. For
    /// example, "a😀" gives ["a", "😀"].
    /// </summary>
    public static List<string> CodePoints(string text)
    {
        var result = new List<string>(text.Length);
        for (var index = 0; index < text.Length; index += 1)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                result.Add(text.Substring(index, 2));
                index += 1;
            }
            else
            {
                result.Add(text[index].ToString());
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the scalar value of a pair, or the first UTF-16 unit otherwise, including a lone
    /// surrogate. Empty input gives 0.
    /// </summary>
    public static int CodePointAt(string character)
    {
        if (character.Length == 0)
        {
            return 0;
        }
        return character.Length > 1 && char.IsSurrogatePair(character[0], character[1]) ? char.ConvertToUtf32(character[0], character[1]) : character[0];
    }

    public static int CellWidth(string character)
    {
        var code = CodePointAt(character);
        // NUL, zero-width space and combining or enclosing marks take no cell. Surrogate values
        // are excluded before the category lookup.
        if (code == 0 || code == 0x200b || (code < 0xd800 || code > 0xdfff) && CharUnicodeInfo.GetUnicodeCategory(code) is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
        {
            return 0;
        }
        // East Asian wide and fullwidth ranges and the emoji block take two cells. For example, 中
        // (0x4e2d) gives 2 and "a" gives 1.
        return code >= 0x1100 && code <= 0x115f || code >= 0x2e80 && code <= 0xa4cf && code != 0x303f || code >= 0xac00 && code <= 0xd7a3 || code >= 0xf900 && code <= 0xfaff || code >= 0xfe30 && code <= 0xfe4f || code >= 0xff00 && code <= 0xff60 || code >= 0xffe0 && code <= 0xffe6 || code >= 0x1f300 && code <= 0x1faff || code >= 0x20000 && code <= 0x3fffd ? 2 : 1;
    }

    /// <summary>
    /// Columns are clamped to 20 to 160 and rows to 5 to 60. Cell sizes below 1 count as 1 and
    /// negative sizes as 0. For example, 800 by 600 with 8 by 17 cells gives 100 columns and
    /// floor(35.29) = 35 rows.
    /// </summary>
    public static TerminalSize ViewportSize(double width, double height, double cellWidth, double cellHeight) => new(
        (int)Math.Min(160d, Math.Max(20d, Math.Floor(Math.Max(0, width) / Math.Max(1, cellWidth)))),
        (int)Math.Min(60d, Math.Max(5d, Math.Floor(Math.Max(0, height) / Math.Max(1, cellHeight)))));

    /// <summary>
    /// Meta always yields nothing. Ctrl without Alt accepts a single character that lowercases into
    /// the letters or [\]^_@, and Ctrl+Space is sent as ctrl @. Ctrl+Alt skips that branch and can
    /// still match a named key.
    /// </summary>
    public static TerminalInputItem? KeyInput(TerminalKeyEvent e)
    {
        if (e.Meta)
        {
            return null;
        }
        if (e.Ctrl && !e.Alt)
        {
            var key = e.Key.Length == 1 ? e.Key.ToLowerInvariant() : "";
            if (key.Length > 0 && "abcdefghijklmnopqrstuvwxyz[\\]^_@".Contains(key, StringComparison.Ordinal))
            {
                return new TerminalInputItem("ctrl", key);
            }
            return e.Key == " " ? new TerminalInputItem("ctrl", "@") : null!;
        }
        if (Keys.TryGetValue(e.Key, out var named))
        {
            return new TerminalInputItem("key", named);
        }
        // Plain text must be exactly one code point with Alt not held, so unlisted names such as
        // "F1" yield nothing.
        return !e.Alt && e.Key.Length >= 1 && CodePoints(e.Key).Count == 1 ? new TerminalInputItem("text", e.Key) : null!;
    }
}

/// <summary>
/// Shift is carried, but KeyInput does not read it.
/// </summary>
public sealed record TerminalKeyEvent(string Key,
                                       bool Ctrl = false,
                                       bool Alt = false,
                                       bool Meta = false,
                                       bool Shift = false);
