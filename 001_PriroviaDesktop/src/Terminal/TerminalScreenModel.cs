/*
 * Terminal content as rows of styled text runs, plus the cursor position and its visibility.
 */
namespace Prirovia.Desktop.Terminal;

public sealed record TerminalRun(string Text, int Fg, int Bg, int Attrs)
{
	public System.Text.Json.Nodes.JsonArray ToJson() => new(Text, Fg, Bg, Attrs);
}
public sealed record TerminalLine(double Y, IReadOnlyList<TerminalRun> Runs);
public readonly record struct TerminalCursor(int X, int Y, bool Visible);
