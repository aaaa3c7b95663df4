/*
 * Keeps an ordered list of quick replies in memory and stores it as one serialized value under a
 * single renderer-store key. The constructor loads from that key and an older key. Move,
 * DeleteAsync and EditAsync each change the list, call Persist, and put back a snapshot if the
 * write fails. Each then raises Changed so the view re-reads Replies and Footer. Persist also sets
 * the status line that Footer shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>
/// The custom quick-reply manager as a view-model: ordered list, at most 16 replies, labels up to 32
/// characters, texts up to 1000, stable ids. Storage is a renderer-local store; a failed write rolls the
/// in-memory list back.
/// </summary>
public sealed class QuickReplyManagerViewModel
{
    private readonly ISettingsStore store;
    private readonly IUiHost host;
    private List<QuickReplies.Reply> replies;
    /// <summary>
    /// Held as a function so the line is formatted each time Status is read; null means no status,
    /// so Footer falls back to the count line.
    /// </summary>
    private Func<string> status;

    public QuickReplyManagerViewModel(ISettingsStore store, IUiHost host)
    {
        this.store = store;
        this.host = host;
        (replies, bool changed) = QuickReplies.Load(
            store.ReadRendererValue("prirovia.controller.quickReplies.v2"),
            store.ReadRendererValue("prirovia.controller.customQuickReplies.v1"),
            NewId);
        // When Load reports a change, the result is written back at once under the current key; if
        // that write fails, the loaded list still stays in memory.
        if (changed)
        {
            Persist();
        }
    }

    public event EventHandler Changed;

    public IReadOnlyList<QuickReplies.Reply> Replies => replies;
    public string Status => status?.Invoke() ?? "";
    /// <summary>
    /// EditAsync refuses to add a reply once 16 are stored.
    /// </summary>
    public bool CanAdd => replies.Count < 16;
    /// <summary>The insert hint shown above the list.</summary>
    public static string Toolbar => UiL10n.Text("replies.insert_hint");

    /// <summary>
    /// The footer line — the status when there is one, otherwise the manager's count line.
    /// </summary>
    public string Footer => Status.Length <= 0
        ? QuickReplies.ManagerStatus(replies.Count)
        : Status;

    private static string NewId() => Guid.NewGuid().ToString();

    /// <summary>Move one reply up (-1) or down (+1).</summary>
    public void Move(int index, int direction)
    {
        int to = index + direction;
        // Both positions must lie in the list, so Move(0, -1) or moving the last row down does
        // nothing and raises no event.
        if (index < 0 || index >= replies.Count || to < 0 || to >= replies.Count)
        {
            return;
        }
        // A copy is needed because the swap changes the list in place; on a failed write the old
        // order returns.
        List<QuickReplies.Reply> before = replies.ToList();
        (replies[index], replies[to]) = (replies[to], replies[index]);
        if (!Persist())
        {
            replies = before;
        }
        Raise();
    }

    /// <summary>Remove one reply behind a confirmation with concrete copy.</summary>
    public async Task DeleteAsync(string id)
    {
        // The last remaining reply cannot be removed, so this path never empties the list.
        if (replies.Count <= 1)
        {
            return;
        }
        QuickReplies.Reply reply = replies.FirstOrDefault(reply => reply.Id == id);
        if (reply == null)
        {
            return;
        }
        bool confirmed = await host.ConfirmAsync(new ConfirmOptions(
            UiL10n.Format("replies.remove_named", reply.Label), Array.Empty<string>(),
            UiL10n.Text("common.remove"), null, true));
        if (!confirmed)
        {
            return;
        }
        // Where builds a new list, so the old reference stays an untouched snapshot without
        // copying.
        List<QuickReplies.Reply> before = replies;
        replies = replies.Where(item => item.Id != id).ToList();
        if (!Persist())
        {
            replies = before;
        }
        Raise();
    }

    /// <summary>Add (<paramref name="id"/> null) or edit one reply through a two-field editor.</summary>
    public async Task EditAsync(string id)
    {
        // A null id means add; an id that matches no reply ends the call silently.
        QuickReplies.Reply existing = id == null ? null : replies.FirstOrDefault(reply => reply.Id == id);
        if (id != null && existing == null)
        {
            return;
        }
        if (existing == null && !CanAdd)
        {
            return;
        }
        IReadOnlyList<string> input = await host.FormAsync(new FormOptions(
            existing == null ? UiL10n.Text("replies.add") : UiL10n.Text("replies.edit"), Array.Empty<string>(),
            new[]
            {
                new FormField(UiL10n.Text("common.name"), existing?.Label ?? "",
                    UiL10n.Text("replies.example"), 32),
                new FormField(UiL10n.Text("replies.content"), existing?.Text ?? "",
                    UiL10n.Text("replies.content_placeholder"),
                    1000, Multiline: true),
            },
            UiL10n.Text("common.save"), fields => fields[0].Trim().Length > 0 && fields[1].Trim().Length > 0,
            null, false, UiL10n.Text("replies.editor_hint"), true));
        if (input == null)
        {
            return;
        }
        // Values are trimmed and clipped again before storing, so a 40-character label keeps its
        // first 32 units.
        string label = Clip(input[0].Trim(), 32);
        string text = Clip(input[1].Trim(), 1000);
        if (label.Length == 0 || text.Length == 0)
        {
            return;
        }
        List<QuickReplies.Reply> before = replies.ToList();
        if (existing != null)
        {
            // The with expression keeps the same Id, so the edited reply stays at its position
            // with its identity.
            replies[replies.IndexOf(existing)] = existing with { Label = label, Text = text };
        }
        else
        {
            replies.Add(new QuickReplies.Reply(NewId(), label, text));
        }
        if (!Persist())
        {
            replies = before;
        }
        Raise();
    }

    /// <summary>Clamps by UTF-16 unit count.</summary>
    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>Writes the list; false when the store could not be written.</summary>
    private bool Persist()
    {
        try
        {
            store.WriteRendererValue("prirovia.controller.quickReplies.v2", QuickReplies.Serialize(replies));
            // Count is read when the line is shown, so it follows the list after later changes.
            status = () => UiL10n.Format("replies.saved_count", replies.Count, 16);
            return true;
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            status = () => UiL10n.Text("settings.save_retry");
            return false;
        }
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
