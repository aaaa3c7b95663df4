/*
 * Checks every remote-terminal protocol message against a strict JSON shape, and rejects bad input
 * by returning null rather than throwing. ParseRequest handles incoming requests and turns a valid
 * one into a RemoteTerminalRequest. ParseResult handles result and frame messages and returns the
 * same JsonObject it was given. Each message must have numeric version 1 and exactly the keys its
 * type allows. The private helpers Integer, Label, Size, Viewport, Run and ExitCode hold the
 * shared range and text rules. Request sizes from 1 to 1000 are clamped into the grid limits,
 * while result sizes must already lie inside them.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Terminal;

using N = JsonNode;
using O = JsonObject;
using A = JsonArray;
using P = JsJson;

/// <summary>
/// Strict wire contract for remote terminal sessions.
/// </summary>
public static class RemoteTerminalContract
{
    /// <summary>
    /// ClampSize forces request sizes into these bounds, and ParseResult rejects any cols or rows
    /// outside them.
    /// </summary>
    public const int MinCols = 20;
    public const int MaxCols = 160;
    public const int MinRows = 5;
    public const int MaxRows = 60;
    /// <summary>
    /// ParseInput counts text and paste items by their UTF-8 bytes, each named key as 4 bytes and
    /// each ctrl key as 1 byte.
    /// </summary>
    public const int MaxInputBytes = 4096;
    public const int MaxInputItems = 64;
    public const int MaxScrollbackLinesPerFrame = 200;
    public const int RetainedScrollbackLines = 1000;
    public const int FrameBudgetBytes = 49152;
    /// <summary>
    /// ParseResult also uses this as the highest "limit" value a terminal.blocked message may
    /// carry.
    /// </summary>
    public const int MaxPerController = 16;
    public const int MaxPerHost = 16;
    public const int DetachedLifetimeSeconds = 28800;
    /// <summary>
    /// List entries may report expiresInSeconds up to this value and startedSecondsAgo up to this
    /// value plus 3600.
    /// </summary>
    public const int MaxLifetimeSeconds = 86400;
    public const int AttachedIdleSeconds = 30;
    public const int ExitedRetentionSeconds = 600;
    public const int MaxListEntries = 16;
    public const int MaxCreatorNameLength = 64;
    public const int MaxNameLength = 32;
    public const int MaxTitleLength = 48;

    /// <summary>
    /// The third group must start with 1-5 and the fourth with 8, 9, a or b. IgnoreCase lets
    /// uppercase hex through, which is why ParseRequest lowercases matched request IDs.
    /// </summary>
    private static readonly Regex Uuid = new(
        "\\A[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// This pattern is case-sensitive, so only lowercase hex after "term_" matches.
    /// </summary>
    public static readonly Regex IdPattern = new(
        @"\Aterm_[0-9a-f]{32}\z", RegexOptions.CultureInvariant);
    public static readonly Regex AckPattern = new(
        @"\A(?:|[0-9]{1,9}\.[0-9]{1,9}\.-?[0-9]{1,15}\.-?[0-9]{1,15}" +
        @"\.[0-9]{1,3}\.[0-9]{1,15})\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// A match is a high surrogate with no low surrogate after it, or a low surrogate with no high
    /// surrogate before it. A string with such a match is not valid UTF-16.
    /// </summary>
    private static readonly Regex LoneSurrogate = new(
        @"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The class covers C0 controls, DEL, C1 controls and the Unicode line and paragraph
    /// separators.
    /// </summary>
    private static readonly Regex Control = new(
        @"[\u0000-\u001f\u007f-\u009f\u2028\u2029]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// TryNormalizeName replaces each run of these characters, including NBSP and BOM, with a
    /// single space.
    /// </summary>
    private static readonly Regex SpaceRun = new(
        @"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]+",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Key names are matched by ordinal, case-sensitive equality, so "Enter" is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "enter", "tab", "backspace", "escape", "up", "down", "left", "right",
        "home", "end", "pageUp", "pageDown", "delete", "insert"
    ];

    /// <summary>
    /// Each "ctrl" item must be exactly one of these characters.
    /// </summary>
    public const string CtrlKeys = @"abcdefghijklmnopqrstuvwxyz[\]^_@";

    /// <summary>
    /// A terminal.blocked result must give one of these reasons, and only "limit" may carry a limit
    /// field.
    /// </summary>
    public static readonly IReadOnlyList<string> BlockedReasons =
    [
        "approval-pending", "approval-denied", "not-authorized", "service-session",
        "unsupported-platform", "elevated-host", "pty-unavailable", "limit", "exists",
        "not-found"
    ];

    public static readonly IReadOnlyList<string> ClosedReasons =
        ["closed", "retired", "superseded"];

    /// <summary>
    /// The value must be a number, a safe integer and inside the inclusive range. The bounds are
    /// doubles, so callers can pass uint.MaxValue or cols - 1.
    /// </summary>
    private static bool Integer(N? value, double min, double max)
    {
        double number;
        return P.Num(value) is { } n &&
            P.IsSafeInteger(number = n) && number >= min && number <= max;
    }

    private static bool WellFormed(string text) => !LoneSurrogate.IsMatch(text);

    /// <summary>
    /// Non-strings fail. Length is counted in UTF-16 code units, and the text must have no
    /// surrounding whitespace as JsText.Trim defines it, no control characters and no lone
    /// surrogates.
    /// </summary>
    private static bool Label(N? value, int min, int max)
    {
        string? text = P.Str(value);
        return text is not null && text.Length >= min &&
            text.Length <= max && text == JsText.Trim(text) &&
            !Control.IsMatch(text) && WellFormed(text);
    }

    /// <summary>
    /// A blank result counts as success with a null name. For example, "  my \t shell " becomes "my
    /// shell". The method returns false if the collapsed text is longer than 32 characters or still
    /// holds a control character that is not whitespace.
    /// </summary>
    public static bool TryNormalizeName(string value, out string? name)
    {
        string text = JsText.Trim(SpaceRun.Replace(value, " "));
        name = null;
        if (text.Length == 0) return true;
        if (!Label(text, 1, MaxNameLength)) return false;
        name = text;
        return true;
    }

    /// <summary>
    /// Each value is truncated toward zero and then clamped. For example, cols 10 and rows 100
    /// become 20 and 60.
    /// </summary>
    public static RemoteTerminalSize ClampSize(double cols, double rows) => new(
        (int)Math.Min(MaxCols, Math.Max(MinCols, Math.Truncate(cols))),
        (int)Math.Min(MaxRows, Math.Max(MinRows, Math.Truncate(rows))));

    /// <summary>
    /// A resize needs an object with exactly cols and rows, each an integer from 1 to 1000. Values
    /// outside 1 to 1000 are rejected, not clamped.
    /// </summary>
    private static RemoteTerminalSize? Size(N? value)
    {
        if (value is not O size ||
            !P.HasExactKeys(size, "cols", "rows") ||
            !Integer(size["cols"], 1, 1000) ||
            !Integer(size["rows"], 1, 1000))
        {
            return null;
        }
        return ClampSize(P.Num(size["cols"])!.Value, P.Num(size["rows"])!.Value);
    }

    /// <summary>
    /// Unlike Size, this reads cols and rows straight from the message and leaves the exact-key
    /// check to the caller.
    /// </summary>
    private static RemoteTerminalSize? Viewport(O message)
    {
        if (!Integer(message["cols"], 1, 1000) ||
            !Integer(message["rows"], 1, 1000)) return null;
        return ClampSize(P.Num(message["cols"])!.Value,
            P.Num(message["rows"])!.Value);
    }

    /// <summary>
    /// The method returns null for a non-array, for more than 64 items, for any malformed item, or
    /// once the running byte total passes 4096. Item order is kept. For example, a 4000-byte paste
    /// followed by 30 keys totals 4120, so the input is rejected.
    /// </summary>
    public static IReadOnlyList<RemoteTerminalInputItem>? ParseInput(N? value)
    {
        if (value is not A items || items.Count > MaxInputItems) return null;
        int bytes = 0;
        var parsed = new List<RemoteTerminalInputItem>();
        foreach (var node in items)
        {
            if (node is not O item) return null;
            string? kind = P.Str(item["kind"]);
            if ((kind is "text" or "paste") &&
                P.HasExactKeys(item, "kind", "text") &&
                P.Str(item["text"]) is { Length: > 0 } text &&
                !text.Contains('\0') && WellFormed(text))
            {
                bytes += Encoding.UTF8.GetByteCount(text);
                parsed.Add(new(kind, text));
            }
            else if (kind == "key" &&
                P.HasExactKeys(item, "kind", "key") &&
                P.Str(item["key"]) is { } key && Keys.Contains(key))
            {
                bytes += 4;
                parsed.Add(new("key", key));
            }
            else if (kind == "ctrl" &&
                P.HasExactKeys(item, "kind", "key") &&
                P.Str(item["key"]) is { Length: 1 } ctrlKey &&
                CtrlKeys.Contains(ctrlKey, StringComparison.Ordinal))
            {
                bytes += 1;
                parsed.Add(new("ctrl", ctrlKey));
            }
            else return null;
            // The total is checked after each item, so an oversized input is rejected as soon as
            // it crosses the budget.
            if (bytes > MaxInputBytes) return null;
        }
        return parsed;
    }

    /// <summary>
    /// list and open need no terminal ID. Every other type must pass the terminalId check first, so
    /// an unknown type gets null at the final sync check.
    /// </summary>
    public static RemoteTerminalRequest? ParseRequest(N? node)
    {
        if (node is not O message || P.Num(message["version"]) != 1)
        {
            return null;
        }
        string? type = P.Str(message["type"]);
        if (type == "terminal.list")
        {
            return P.HasExactKeys(message, "version", "type")
                ? new(type) : null;
        }
        if (type == "terminal.open")
        {
            if (!P.HasExactKeys(message, "version", "type", "requestId", "cols", "rows") ||
                P.Str(message["requestId"]) is not { } requestId ||
                !Uuid.IsMatch(requestId) || Viewport(message) is not { } size)
            {
                return null;
            }
            return new(type, requestId.ToLowerInvariant(), Cols: size.Cols, Rows: size.Rows);
        }
        if (P.Str(message["terminalId"]) is not { } id ||
            !IdPattern.IsMatch(id)) return null;
        if (type == "terminal.attach")
        {
            if (!P.HasExactKeys(message, "version", "type", "requestId",
                    "terminalId", "cols", "rows") ||
                P.Str(message["requestId"]) is not { } requestId ||
                !Uuid.IsMatch(requestId) || Viewport(message) is not { } size)
            {
                return null;
            }
            return new(type, requestId.ToLowerInvariant(), id,
                size.Cols, size.Rows);
        }
        if (type == "terminal.detach")
        {
            return P.HasExactKeys(message, "version", "type", "terminalId")
                ? new(type, TerminalId: id) : null;
        }
        if (type == "terminal.close")
        {
            return P.HasExactKeys(message, "version", "type", "terminalId")
                ? new(type, TerminalId: id) : null;
        }
        if (type == "terminal.rename")
        {
            // Because && binds tighter than ||, this rejects the message when the keys differ or
            // when name is neither JSON null nor a valid label. Names are not normalized here, so
            // padded names fail.
            if (!P.HasExactKeys(message, "version", "type", "terminalId", "name") ||
                !P.IsNullProperty(message, "name") &&
                !Label(message["name"], 1, MaxNameLength)) return null;
            return new(type, TerminalId: id, Name: P.Str(message["name"]));
        }
        // The sync message must include ack, input and resize. The input array may be empty, and
        // resize may be JSON null.
        if (type != "terminal.sync" ||
            !P.HasExactKeys(message, "version", "type", "terminalId", "ack", "input",
                "resize") ||
            P.Str(message["ack"]) is not { } ack ||
            !AckPattern.IsMatch(ack)) return null;
        var input = ParseInput(message["input"]);
        bool noResize = P.IsNullProperty(message, "resize");
        RemoteTerminalSize? resize = noResize ? null : Size(message["resize"]);
        // The request is rejected if the input is invalid or if a non-null resize fails Size.
        return input is null || !noResize && resize is null
            ? null : new(type, TerminalId: id, Ack: ack, Input: input, Resize: resize);
    }

    /// <summary>
    /// A run is [text, fg, bg, attrs], with text 1 to 640 characters and attrs 0 to 127. Each
    /// colour must be -1, 0 to 255, or 0x1000000 to 0x1FFFFFF, so 300 is rejected and 0x1000000 is
    /// accepted.
    /// </summary>
    private static bool Run(N? value)
    {
        double x, y;
        return value is A run && run.Count == 4 &&
            P.Str(run[0]) is { Length: > 0 } text && text.Length <= 640 &&
            Integer(run[1], -1, 0x1FFFFFF) && Integer(run[2], -1, 0x1FFFFFF) &&
            Integer(run[3], 0, 127) &&
            !((x = P.Num(run[1])!.Value) >= 0x100 && x < 0x1000000) &&
            !((y = P.Num(run[2])!.Value) >= 0x100 && y < 0x1000000);
    }

    /// <summary>
    /// The range from int.MinValue to uint.MaxValue accepts both signed and unsigned 32-bit exit
    /// codes, and JSON null is also accepted.
    /// </summary>
    private static bool ExitCode(O frame) =>
        P.IsNullProperty(frame, "exitCode") ||
        Integer(frame["exitCode"], int.MinValue, uint.MaxValue);

    /// <summary>
    /// The input object itself is returned on success; no new object is built.
    /// </summary>
    public static JsonObject? ParseResult(N? node)
    {
        if (node is not O message || P.Num(message["version"]) != 1) return null;
        string? type = P.Str(message["type"]);
        if (type == "terminal.opened")
        {
            if (!P.HasExactKeys(message, "version", "type", "requestId", "terminalId",
                    "cols", "rows") ||
                P.Str(message["requestId"]) is not { } requestId ||
                !Uuid.IsMatch(requestId) ||
                P.Str(message["terminalId"]) is not { } openedId ||
                !IdPattern.IsMatch(openedId) ||
                !Integer(message["cols"], MinCols, MaxCols) ||
                !Integer(message["rows"], MinRows, MaxRows)) return null;
            return message;
        }
        if (type == "terminal.blocked")
        {
            // The limit key is optional. When present, the reason must be "limit" and the value
            // must be from 1 to MaxPerController.
            bool hasLimit = message.ContainsKey("limit");
            string[] blockedKeys = hasLimit
                ? ["version", "type", "requestId", "reason", "limit"]
                : ["version", "type", "requestId", "reason"];
            return P.HasExactKeys(message, blockedKeys) &&
                P.Str(message["requestId"]) is { } blockedId && Uuid.IsMatch(blockedId) &&
                P.Str(message["reason"]) is { } reason &&
                BlockedReasons.Contains(reason) &&
                (!hasLimit || reason == "limit" &&
                    Integer(message["limit"], 1, MaxPerController))
                ? message : null;
        }
        if (type == "terminal.list-result")
        {
            if (!P.HasExactKeys(message, "version", "type", "terminals") ||
                message["terminals"] is not A terminals ||
                terminals.Count > MaxListEntries) return null;
            // ids.Add returns false on a repeated terminalId, and that rejects the whole list.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in terminals)
            {
                if (entry is not O info || !P.HasExactKeys(info,
                        "terminalId", "state", "exitCode", "cols", "rows", "name",
                        "title", "attached", "creatorName", "startedSecondsAgo",
                        "expiresInSeconds")) return null;
                bool valid = Label(info["creatorName"], 1, MaxCreatorNameLength);
                valid &= P.IsNullProperty(info, "name") ||
                    Label(info["name"], 1, MaxNameLength);
                // The title may be empty, but a name must be JSON null or non-empty.
                valid &= Label(info["title"], 0, MaxTitleLength);
                valid &= P.Str(info["terminalId"]) is { } terminalId &&
                    IdPattern.IsMatch(terminalId) && ids.Add(terminalId);
                string? state = P.Str(info["state"]);
                // Results are combined with &=, and the entry is rejected only after all checks
                // for it have run.
                valid &= state is "running" or "exited" &&
                    ExitCode(info) &&
                    Integer(info["cols"], MinCols, MaxCols) &&
                    Integer(info["rows"], MinRows, MaxRows) &&
                    P.Bool(info["attached"]) is not null &&
                    Integer(info["startedSecondsAgo"], 0,
                        MaxLifetimeSeconds + 3600) &&
                    Integer(info["expiresInSeconds"], 0, MaxLifetimeSeconds);
                if (!valid) return null;
            }
            return message;
        }
        // Every remaining result type must carry a valid terminal ID.
        if (P.Str(message["terminalId"]) is not { } id ||
            !IdPattern.IsMatch(id)) return null;
        if (type == "terminal.detached")
        {
            return P.HasExactKeys(message, "version", "type", "terminalId")
                ? message : null;
        }
        if (type == "terminal.renamed")
        {
            return P.HasExactKeys(message, "version", "type", "terminalId", "name") &&
                (P.IsNullProperty(message, "name") ||
                    Label(message["name"], 1, MaxNameLength))
                ? message : null;
        }
        if (type == "terminal.closed")
        {
            return P.HasExactKeys(message, "version", "type", "terminalId", "reason") &&
                P.Str(message["reason"]) is { } reason &&
                ClosedReasons.Contains(reason) ? message : null;
        }
        string? frameState = P.Str(message["state"]);
        if (type != "terminal.frame" ||
            !P.HasExactKeys(message, "version", "type", "terminalId", "state",
                "exitCode", "cols", "rows", "cursor", "full", "historyReset",
                "lines", "scrollback", "ack", "more") ||
            frameState is not ("running" or "exited") ||
            !ExitCode(message) ||
            !Integer(message["cols"], MinCols, MaxCols) ||
            !Integer(message["rows"], MinRows, MaxRows) ||
            P.Bool(message["full"]) is null ||
            P.Bool(message["historyReset"]) is null ||
            P.Bool(message["more"]) is null ||
            P.Str(message["ack"]) is not { } ack ||
            !AckPattern.IsMatch(ack) || ack.Length == 0) return null;
        // Both values have already passed the integer range check, and they bound the cursor, the
        // line indices and the runs per line.
        var colsNode = P.Num(message["cols"])!.Value;
        var rowsNode = P.Num(message["rows"])!.Value;
        // The cursor must lie inside the grid, for example x from 0 to 79 when cols is 80. A frame
        // may send at most rows lines.
        if (message["cursor"] is not O cursor ||
            !P.HasExactKeys(cursor, "x", "y", "visible") ||
            !Integer(cursor["x"], 0, colsNode - 1) ||
            !Integer(cursor["y"], 0, rowsNode - 1) ||
            P.Bool(cursor["visible"]) is null ||
            message["lines"] is not A lines || lines.Count > rowsNode) return null;
        // Lines may be sparse, but each y must be unique, and a repeated y rejects the frame.
        var visible = new HashSet<double>();
        foreach (var lineNode in lines)
        {
            if (lineNode is not O line || !P.HasExactKeys(line, "y", "runs") ||
                !Integer(line["y"], 0, rowsNode - 1) ||
                !visible.Add(P.Num(line["y"])!.Value) ||
                line["runs"] is not A runs || runs.Count > colsNode ||
                !runs.All(Run)) return null;
        }
        // Scrollback allows at most 200 lines, and each line's run count is capped by MaxCols
        // rather than by the frame's cols.
        return message["scrollback"] is A scrollback &&
            scrollback.Count <= MaxScrollbackLinesPerFrame &&
            scrollback.All(item => item is A lineRuns &&
                lineRuns.Count <= MaxCols && lineRuns.All(Run))
            ? message : null;
    }
}
