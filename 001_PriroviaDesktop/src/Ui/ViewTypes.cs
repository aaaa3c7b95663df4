/*
 * Immutable records carrying display data for a membership badge, menu entries, confirmation
 * dialogs and form fields. They hold values only, and only the dialog's cancel label is computed.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Ui;


#region Models
public sealed record MembershipBadgeView(
    bool Visible,
    string Kind,
    string Label,
    string Detail,
    bool Loading,
    bool Retry);
#endregion

#region Models
public sealed record MenuItemView(
    string Key,
    string Label,
    bool Enabled = true,
    string Shortcut = "",
    bool Danger = false,
    string Tooltip = "",
    bool Separator = false)
{
    /// <summary>
    /// Builds a separator entry: enabled, with empty label, shortcut and tooltip, and Separator set
    /// true.
    /// </summary>
    public static MenuItemView Line(string key) => new(key, "", true, "", false, "", true);
}

public sealed record ConfirmOptions(
    string Title,
    IReadOnlyList<string> Body,
    string Confirm,
    string? Cancel = null,
    bool Danger = false,
    string? Expected = null,
    string? Placeholder = null,
    string? Busy = null,
    bool FocusCancel = false)
{
    /// <summary>
    /// Returns Cancel when it is set, otherwise the UiL10n text for "common.cancel".
    /// </summary>
    public string CancelLabel => Cancel ?? UiL10n.Text("common.cancel");
}

public sealed record FormField(
    string Label,
    string Value,
    string Placeholder,
    int MaxLength,
    bool Multiline = false,
    bool Upper = false);
#endregion
