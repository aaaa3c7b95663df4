/*
 * Picks the work area a window is on and decides whether the window can widen by a 520-wide side
 * panel. The area with the largest overlap wins, and when nothing overlaps the area nearest the
 * window's center wins. Expand then either falls back to overlay or returns expanded geometry,
 * shifting the window left if it would pass the right edge.
 */
namespace Prirovia.Desktop.Terminal;

public static class TerminalPanelPlacement
{
	public const double PanelWidth = 520;
	public const string Expanded = "expanded";
	public const string Overlay = "overlay";

	public static (double X, double Y, double Width, double Height) MatchingArea(
		double x,
		double y,
		double width,
		double height,
		IReadOnlyList<(int X, int Y, int Width, int Height)> workAreas)
	{
		if (workAreas.Count == 0) return (x, y, width, height);

		var area = workAreas[0];
		double bestOverlap = -1;
		var bestDistance = double.MaxValue;
		foreach (var candidate in workAreas)
		{
			var overlapWidth = Math.Min(x + width, candidate.X + candidate.Width) - Math.Max(x, candidate.X);
			var overlapHeight = Math.Min(y + height, candidate.Y + candidate.Height) - Math.Max(y, candidate.Y);
			var overlap = overlapWidth > 0 && overlapHeight > 0 ? overlapWidth * overlapHeight : 0;
			var dx = Math.Max(0, Math.Max(candidate.X - (x + width / 2), x + width / 2 - (candidate.X + candidate.Width)));
			var dy = Math.Max(0, Math.Max(candidate.Y - (y + height / 2), y + height / 2 - (candidate.Y + candidate.Height)));
			var distance = dx * dx + dy * dy;
			// A strict comparison keeps the earlier area on equal overlap. The first candidate
			// always replaces the -1 start, so a zero overlap then lets distance decide.
			if (overlap > bestOverlap || (overlap == 0 && bestOverlap == 0 && distance < bestDistance))
			{
				area = candidate;
				bestOverlap = overlap;
				bestDistance = distance;
			}
		}
		return (area.X, area.Y, area.Width, area.Height);
	}

	public static TerminalPanelExpansion Expand(
		double x,
		double y,
		double width,
		double height,
		double frameWidth,
		double frameHeight,
		IReadOnlyList<(int X, int Y, int Width, int Height)> workAreas,
		double maxContentHeight)
	{
		var area = MatchingArea(x, y, width + frameWidth, height + frameHeight, workAreas);
		var requiredWidth = width + PanelWidth;
		if (requiredWidth + frameWidth > area.Width) return new(Overlay, x, width, double.NaN, double.NaN, null);

		// For example, with an area from 0 to 1920, x 1500, width 800 and frame 16, the required
		// width is 1320 and the overflow is 916, so left becomes 584.
		var overflow = x + requiredWidth + frameWidth - (area.X + area.Width);
		var restore = new TerminalPanelRestore(x, y, width, height, overflow > 0);
		var left = overflow > 0 ? Math.Max(area.X, x - overflow) : x;
		return new(Expanded, left, requiredWidth, area.Width, Math.Max(height + frameHeight, maxContentHeight + frameHeight), restore);
	}
}
