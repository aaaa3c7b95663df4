using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// The composer's quick-reply cards. Pure rules without I/O.
/// </summary>
public static class QuickReplies
{
    public const int Max = 16;

    /// <summary>
    /// Fixed order matters: Successors refers to these entries by index.
    /// </summary>
    public static readonly IReadOnlyList<Reply> Defaults =
    [
        new Reply("continue", "继续", "继续。"),
        new Reply("go-ahead", "可以，开始吧", "可以，按这个方案开始吧。"),
        new Reply("plan-first", "先说方案", "先别改代码，说一下你的方案。"),
        new Reply("fix-error", "修复报错", "修复当前报错。"),
        new Reply("run-tests", "跑一下测试", "运行测试，修复失败的用例。"),
        new Reply("explain", "解释一下", "解释一下你刚才的改动。"),
        new Reply("commit", "提交代码", "提交代码，写清楚提交说明。"),
        new Reply("revert", "撤回改动", "撤回你刚才的改动。"),
        new Reply("summarize", "总结进度", "总结当前进度和下一步。"),
        new Reply("compact", "/compact", "/compact"),
    ];

    /// <summary>Defaults copied from the old hard-coded lists.</summary>
    public static readonly IReadOnlyList<Reply> PreviousDefaults =
    [
        new Reply("continue", "继续", "继续"),
        new Reply("ok-continue", "好的，继续", "好的，继续"),
        new Reply("testing", "我来测试", "我来测试"),
        new Reply("fix-first", "先修复这个问题", "先修复这个问题"),
        new Reply("next-after-done", "完成后继续下一步", "完成后继续下一步"),
        new Reply("record-then-continue", "记录后继续", "做好过程记录，然后继续"),
    ];

    /// <summary>Rewrites old locked fixed defaults from the previous program version.</summary>
    private static readonly Dictionary<string, string> Successors = new()
    {
        [PreviousDefaults[0].Id] = Defaults[0].Id,
        [PreviousDefaults[1].Id] = Defaults[1].Id,
        [PreviousDefaults[3].Id] = Defaults[3].Id,
    };

    /// <summary>The defaults with their captions in the active language.</summary>
    public static IReadOnlyList<Reply> InitialDefaults => Defaults
        .Select(reply => new Reply(
            reply.Id,
            UiL10n.Text($"reply_seed.{reply.Id}.label"),
            UiL10n.Text($"reply_seed.{reply.Id}.text")))
        .ToArray();

    /// <summary>Accepts only unique, fully populated replies within the cap.</summary>
    public static List<Reply> Normalize(JsonNode? value)
    {
        var replies = new List<Reply>();
        if (value is not JsonArray array) return replies;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in array)
        {
            if (node is not JsonObject item) continue;
            var id = Clip(JsJson.Str(item["id"])?.Trim(), 80);
            var label = Clip(JsJson.Str(item["label"])?.Trim(), 32);
            var text = Clip(JsJson.Str(item["text"])?.Trim(), 1000);
            // Entries with any field empty after trimming, or with an id already seen, are
            // dropped; the first entry with a given id wins.
            if (id.Length == 0 || label.Length == 0 || text.Length == 0 || !ids.Add(id)) continue;
            replies.Add(new Reply(id, label, text));
            // The loop stops at the cap, so any entries after the sixteenth accepted reply are
            // ignored.
            if (replies.Count == Max) break;
        }
        return replies;
    }

    /// <summary>
    /// Null becomes an empty string, which lets the emptiness check in Normalize reject missing
    /// fields.
    /// </summary>
    private static string Clip(string? value, int max)
        => value is null || value.Length <= max ? value ?? "" : value[..max];

    /// <summary>Replaces the complete previous default set; unchanged old defaults become their
    /// successors unless that would duplicate an id or merge texts.</summary>
    public static List<Reply> Migrate(IReadOnlyList<Reply> replies)
    {
        // The exact old set is safe to replace.
        if (replies.Count == PreviousDefaults.Count
            && replies.Select((reply, index) => reply == PreviousDefaults[index]).All(same => same))
            return Defaults.ToList();
        // Each reply equal to an old default whose id has a successor is swapped for that
        // successor; any other reply, including old defaults without a successor, is kept
        // unchanged.
        var migrated = replies.Select(reply => Successors.TryGetValue(
            PreviousDefaults.FirstOrDefault(item => item == reply)?.Id ?? "",
            out var successor)
            ? Defaults.First(item => item.Id == successor)
            : reply).ToList();
        var ids = migrated.Select(reply => reply.Id).Distinct().Count();
        var oldTexts = replies.Select(reply => reply.Text).Distinct().Count();
        // The swap is dropped as a whole if it produces a duplicate id or makes two different
        // texts identical, for example an old "继续" and a user reply already reading "继续。".
        return ids != migrated.Count || migrated.Select(reply => reply.Text).Distinct().Count() < oldTexts
            ? replies.ToList() : migrated;
    }

    /// <summary>A saved set wins and an empty saved set stays empty. Otherwise the localized
    /// defaults are seeded and old plain-text replies appended; malformed JSON yields the
    /// defaults without saving.</summary>
    public static (List<Reply> Replies, bool Save) Load(
        string? stored, string? legacy, Func<string> newId)
    {
        try
        {
            var saved = stored is null ? null : JsJson.Parse(stored);
            // An empty saved array with no legacy list is treated as a deliberate choice to have
            // no replies, so nothing is seeded.
            if (saved is JsonArray rootArray && rootArray.Count == 0 && legacy is null)
                return (new List<Reply>(), false);
            var root = Normalize(saved);
            // A non-empty saved set skips seeding and legacy import; returning false means
            // migrated changes are not written back here.
            if (root.Count > 0) return (Migrate(root), false);

            var replies = InitialDefaults.ToList();
            if (legacy is not null && JsJson.Parse(legacy) is JsonArray array)
                foreach (var text in array.Select(JsJson.Str).OfType<string>()
                    .Select(item => item.Trim()).Where(item => item.Length > 0))
                {
                    // Legacy texts that match a seeded text exactly are skipped, so no second card
                    // is created for them.
                    if (replies.Any(reply => reply.Text == text)) continue;
                    // The label is the first 32 characters of the legacy text, matching the label
                    // cap in Normalize.
                    replies.Add(new Reply(newId(), Clip(text, 32), Clip(text, 1000)));
                    if (replies.Count == Max) break;
                }
            return (replies, true);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // Parse failures fall back to defaults without saving, so the stored value stays on
            // disk and is not overwritten.
            return (InitialDefaults.ToList(), false);
        }
    }

    /// <summary>Named JSON object shape read back by Normalize.</summary>
    public static string Serialize(IEnumerable<Reply> replies)
    {
        var array = new JsonArray();
        foreach (var reply in replies)
            array.Add(new JsonObject { ["id"] = reply.Id, ["label"] = reply.Label, ["text"] = reply.Text });
        return JsJson.Stringify(array);
    }

    public static string ManageButton(int count) => UiL10n.Format("replies.manage_count", count);

    /// <summary>Manager footer caption so count and limit cannot drift between call sites.</summary>
    public static string ManagerStatus(int count) => UiL10n.Format("replies.manage_status", count, Max);

    /// <param name="Label">The visible pill copy.</param>
    /// <param name="Text">What is sent on click.</param>
    public sealed record Reply(string Id, string Label, string Text);
}
