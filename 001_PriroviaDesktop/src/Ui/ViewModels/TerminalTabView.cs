/*
 * Immutable records hold what the terminal UI displays: each tab's label, flags and rename text,
 * and a menu of sections, each holding a link and command rows whose actions carry callbacks.
 */
using System;
using System.Collections.Generic;

namespace Prirovia.Desktop.Ui.ViewModels;

public sealed record TerminalTabView(
    string Id,
    string Label,
    string Creator,
    bool Active,
    bool Exited,
    string Tooltip,
    bool Renaming,
    string RenameValue,
    string RenamePlaceholder);

public sealed record TerminalMenuAction(string Label, string Title, Action Run);

public sealed record TerminalMenuRow(string Command, string Title, IReadOnlyList<TerminalMenuAction> Actions);

public sealed record TerminalMenuSection(string Title, TerminalMenuAction Link, IReadOnlyList<TerminalMenuRow> Rows);
