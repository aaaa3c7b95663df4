namespace Prirovia.Desktop.Ui;

/// <summary>
/// One-shot input dialog. <see cref="Submit"/>, when present, supersedes
/// <see cref="Accepts"/>. Both default to null where optional.
/// </summary>
/// <param name="Title">Displayed as the dialog title.</param>
/// <param name="Body">Informational paragraphs, one per list entry. May be empty.</param>
/// <param name="Fields">Input fields, in display order. May be empty for a
/// confirmation-only dialog.</param>
/// <param name="Confirm">Confirm button label.</param>
/// <param name="Accepts">Predicate receiving current field values; gates the
/// confirm button. Superseded by <see cref="Submit"/> when that is present.</param>
/// <param name="Cancel">Cancel button label. When null, <see cref="CancelLabel"/>
/// uses <see cref="UiL10n"/>'s cancel key in the active language.</param>
/// <param name="Danger">When true, the confirm action is marked as destructive.</param>
/// <param name="Note">Optional note shown after Body, informational only.</param>
/// <param name="BottomSheet">Hint: render as a bottom sheet rather than a
/// centered dialog.</param>
/// <param name="Counter">When set, derives a counter text from the current
/// field values, plus a flag telling whether to highlight it.</param>
/// <param name="Submit">When set, validates the current field values; a
/// non-null result is the error message to show.</param>
public sealed record FormOptions(
    string Title,
    IReadOnlyList<string> Body,
    IReadOnlyList<FormField> Fields,
    string Confirm,
    Func<IReadOnlyList<string>, bool> Accepts,
    string? Cancel = null,
    bool Danger = false,
    string? Note = null,
    bool BottomSheet = false,
    Func<IReadOnlyList<string>, (string Text, bool Highlight)>? Counter = null,
    Func<IReadOnlyList<string>, System.Threading.Tasks.Task<string?>>? Submit = null)
{
    /// <summary>
    /// Cancel takes precedence even when empty, since only null falls back. The localized default
    /// is looked up on every read rather than cached, so a language switch while the dialog is open
    /// changes the label. UiL10n decides what an unknown key returns. Reading CancelLabel never
    /// writes the fallback back into Cancel, so record equality and with-copies still see the null.
    /// </summary>
    public string CancelLabel => Cancel ?? UiL10n.Text("common.cancel");
}
