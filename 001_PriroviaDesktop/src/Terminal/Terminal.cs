using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
namespace Prirovia.Desktop.Terminal;

/// <summary>One queued terminal input: text, a paste or a key.</summary>
public sealed record TerminalInputItem(string Kind, string Value)
{
    /// <summary>
    /// Text and paste items carry their value under "text". Every other kind carries it under
    /// "key".
    /// </summary>
    public JsonObject ToJson() => Kind is "text" or "paste"
        ? new JsonObject { ["kind"] = Kind, ["text"] = Value }
        : new JsonObject { ["kind"] = Kind, ["key"] = Value };
}

public sealed record TerminalTab(string Id, string Name, string Title, bool Exited,
    string? Creator = null, bool Attached = false);

public static partial class RemoteTerminalRules
{
    public const int MaxItems = 64;
    public const int MaxBytes = 4_096;
    public const int MaxTerminals = 16;
    public const int DefaultTerminalLimit = 8;
    public const int MaxTerminalName = 32;
    public const int ListIntervalMs = 3_000;

    /// <summary>
    /// Ids must be "term_" followed by exactly 32 lowercase hex digits. \A and \z anchor the whole
    /// string.
    /// </summary>
    [GeneratedRegex(@"\Aterm_[0-9a-f]{32}\z", RegexOptions.CultureInvariant)]
    public static partial Regex TerminalId();

    [GeneratedRegex(@"[\u0000-\u001f\u007f-\u009f\u2028\u2029]", RegexOptions.CultureInvariant)]
    private static partial Regex Control();

    /// <summary>
    /// This matches a high surrogate with no low surrogate after it, or a low surrogate with no
    /// high surrogate before it.
    /// </summary>
    [GeneratedRegex(@"[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]", RegexOptions.CultureInvariant)]
    private static partial Regex LoneSurrogate();

    [GeneratedRegex(@"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]+", RegexOptions.CultureInvariant)]
    private static partial Regex Spaces();

    /// <summary>
    /// Any unlisted reason, including null, falls back to the generic open-failed message.
    /// </summary>
    public static string BlockedCopy(string reason) => reason switch
    {
        "approval-pending" or "approval-denied" or "not-authorized" => UiL10n.Text("terminal.not_authorized"),
        "service-session" => UiL10n.Text("terminal.sign_in_required"),
        "unsupported-platform" => UiL10n.Text("terminal.unsupported"),
        "elevated-host" => UiL10n.Text("terminal.elevated"),
        "pty-unavailable" => UiL10n.Text("terminal.component_unavailable"),
        "limit" => UiL10n.Format("terminal.limit", DefaultTerminalLimit),
        "exists" => UiL10n.Text("terminal.already_running"),
        "not-found" => UiL10n.Text("terminal.ended"),
        _ => UiL10n.Text("terminal.open_failed"),
    };

    /// <summary>Terminal names are untrusted: display textContent only, never an HTML
    /// sink, and a missing name falls back to the title or the numbered default.</summary>
    public static string TabLabel(TerminalTab tab, int index) =>
        tab.Name ?? (tab.Title.Length > 0 ? tab.Title : UiL10n.Format("terminal.number", index + 1));

    /// <summary>Shown only when a creator was reported and it is not this machine.</summary>
    public static string CreatorLine(TerminalTab tab, string localDeviceName) =>
        !string.IsNullOrEmpty(tab.Creator) && tab.Creator != localDeviceName
            ? UiL10n.Format("terminal.created_by", tab.Creator!)
            : "";

    /// <summary>Trim, collapse the Unicode whitespace set to a space, and refuse
    /// anything the kernel would refuse. An empty result is allowed: it restores the
    /// generated name.</summary>
    public static bool NormalizeName(string value, out string? name)
    {
        // Whitespace runs are collapsed before trimming, so inner runs become a single space and
        // the edges are stripped.
        var normalized = Spaces().Replace(value, " ").Trim(KernelRefusal.JsTrim);
        name = null;
        // An empty result returns true with a null name.
        if (normalized.Length == 0) return true;
        // Length is counted in UTF-16 units, so a character outside the BMP uses two of the 32.
        if (normalized.Length > MaxTerminalName
            || Control().IsMatch(normalized)
            || LoneSurrogate().IsMatch(normalized))
            return false;
        name = normalized;
        return true;
    }

    /// <summary>Live tabs come before exited ones, then tabs closer to the removed
    /// position; on ties the tab that followed the removed one comes first.</summary>
    public static List<TerminalTab> NeighbourOrder(IReadOnlyList<TerminalTab> remaining, int removedAt)
    {
        // A removedAt past the end is clamped to Count, so every remaining tab counts as preceding
        // it and the nearest earlier tab comes first.
        var at = Math.Clamp(removedAt, 0, remaining.Count);
        return remaining.Select((tab, index) => (
                tab,
                distance: index >= at ? (index - at) * 2 : (at - 1 - index) * 2 + 1))
            .OrderBy(entry => entry.tab.Exited ? 1 : 0)
            .ThenBy(entry => entry.distance)
            .Select(entry => entry.tab)
            .ToList();
    }

    /// <summary>
    /// With no BOM and no throwing on invalid input, a lone surrogate is counted as a replacement
    /// character instead of raising an error.
    /// </summary>
    static readonly Encoding Utf8 = new UTF8Encoding(false, false);

    public static int Utf8Length(string text) => Utf8.GetByteCount(text);

    /// <summary>Takes the longest FIFO prefix that honours the service bounds. A lone item over the byte bound is
    /// sliced by code point; with something already queued, an overshoot stays for the next request.</summary>
    public static List<TerminalInputItem> TakeInputBatch(List<TerminalInputItem> queue)
    {
        var batch = new List<TerminalInputItem>();
        var bytes = 0;
        // A batch holds at most MaxItems entries. Items are removed from the queue only once they
        // are added to the batch.
        while (queue.Count > 0 && batch.Count < MaxItems)
        {
            var item = queue[0];
            if (item.Kind is "text" or "paste")
            {
                var itemBytes = Utf8Length(item.Value);
                if (bytes + itemBytes > MaxBytes)
                {
                    // An oversized item goes alone in the next batch rather than being cut behind
                    // other items.
                    if (batch.Count > 0) break;
                    // Slicing by code point keeps surrogate pairs together. Since bytes is 0 here
                    // and a code point is at most 4 bytes, the head always gets at least one code
                    // point.
                    var tail = TerminalScreenRules.CodePoints(item.Value);
                    var head = new StringBuilder();
                    var head_bytes = 0;
                    var i = 0;
                    for (; i < tail.Count; i++)
                    {
                        var value_bytes = Utf8Length(tail[i]);
                        if (head_bytes + value_bytes > MaxBytes) break;
                        head.Append(tail[i]);
                        head_bytes += value_bytes;
                    }
                    // The remainder replaces the head of the queue, so it is sent first in the
                    // next call.
                    queue[0] = item with { Value = string.Concat(tail.Skip(i)) };
                    batch.Add(item with { Value = head.ToString() });
                    return batch;
                }
                bytes += itemBytes;
            }
            else
            {
                // Non-text items need 4 bytes of headroom. A key counts 4 bytes and any other kind
                // counts 1.
                if (bytes + 4 > MaxBytes) break;
                bytes += item.Kind == "key" ? 4 : 1;
            }
            batch.Add(item);
            queue.RemoveAt(0);
        }
        return batch;
    }
}

public sealed record RemoteTerminalClientOptions(
    Func<JsonObject, Task<JsonObject>> Send,
    Action<JsonObject> OnFrame,
    Action<string, string> OnState,
    TerminalSize Size)
{
    public Action<IReadOnlyList<TerminalTab>, string>? OnTabs { get; init; }
    public Action<string>? OnNotice { get; init; }
    public Action<string, Func<string>>? OnLocalizedState { get; init; }
    public Action<Func<string>>? OnLocalizedNotice { get; init; }
    public Func<string>? RandomUuid { get; init; }
    public string? PreferId { get; init; }
    public double? Limit { get; init; }
    public Func<int, string>? LimitMessage { get; init; }
    public Func<long>? Now { get; init; }
}
