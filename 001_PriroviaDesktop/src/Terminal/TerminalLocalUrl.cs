/*
 * Finds the port of the most recent loopback http or https URL in terminal output, looking only at
 * the last 400 lines. The screen overload joins each row's runs into text, history rows before
 * on-screen rows. The list overload keeps the tail and joins it with newlines. The string overload
 * keeps the last match whose port is 1 to 65535.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
namespace Prirovia.Desktop.Terminal;

public static partial class TerminalLocalUrl
{
	public const int ScanLines = 400;

	/// <summary>
	/// The lookahead stops a six-digit number from matching on its first five digits.
	/// </summary>
	[GeneratedRegex(@"\bhttps?://(?:localhost|127\.0\.0\.1|\[::1]|0\.0\.0\.0):([0-9]{1,5})(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex Pattern();

	/// <summary>The latest visible http URL identified entirely by a loopback host.</summary>
	public static int? LatestPort(string text)
	{
		int? port = null;
		foreach (Match match in Pattern().Matches(text))
			if (int.TryParse(match.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= 65535)
				port = value;
		return port;
	}

	public static int? LatestPort(IReadOnlyList<string> lines) =>
		LatestPort(string.Join("\n", lines.Skip(Math.Max(0, lines.Count - ScanLines))));

	public static int? LatestPort(TerminalScreenModel screen)
	{
		var total = screen.History.Count + screen.Screen.Count;
		var first = Math.Max(0, total - ScanLines);
		var lines = new List<string>(Math.Min(total, ScanLines));
		for (var i = first; i < total; i++)
		{
			var runs = i < screen.History.Count ? screen.History[i] : screen.Screen[i - screen.History.Count];
			lines.Add(string.Concat(runs.Select(run => run.Text)));
		}
		return LatestPort(lines);
	}
}
