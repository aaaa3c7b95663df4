using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Terminal;

/// <summary>A run of contiguously-styled text on one line; Text is the raw cells, spaces included.</summary>
public sealed class TerminalRun(string text, int fg, int bg, int at)
{
	public string Text { get; internal set; } = text;
	public int Fg { get; } = fg;
	public int Bg { get; } = bg;
	public int At { get; } = at;

	public JsonArray ToJson()
	{
		var arr = new JsonArray();
		arr.Add(Text);
		arr.Add(Fg);
		arr.Add(Bg);
		arr.Add(At);
		return arr;
	}

	public static JsonArray ToJson(IReadOnlyList<TerminalRun> runs)
	{
		var arr = new JsonArray();
		foreach (var r in runs) arr.Add(r.ToJson());
		return arr;
	}
}
