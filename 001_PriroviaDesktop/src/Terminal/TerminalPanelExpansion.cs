/*
 * Expand's result: the mode, new left edge and width, size limits, and restore data.
 */
namespace Prirovia.Desktop.Terminal;

public sealed record TerminalPanelExpansion(
	string Mode,
	double X,
	double Width,
	double MaxWidth,
	double MaxHeight,
	TerminalPanelRestore Restore);
