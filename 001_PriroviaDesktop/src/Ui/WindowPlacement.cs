using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// Where the main window opens and how big it is. Pure so the monitor arithmetic is testable
/// without a display - the window only supplies the current monitors' work areas.
/// </summary>
public static class WindowPlacement
{
    public static readonly Limits Main = new(Width: 420, Height: 640, MinWidth: 380, MinHeight: 520, MaxWidth: 560, MaxHeight: 900);

    /// A window only moves to a screen that holds at least half of it; otherwise no position is
    /// returned and it opens at the default position.
    public static (
        int Width,
        int Height,
        int? X,
        int? Y) Resolve(
        WindowBounds? saved,
        IReadOnlyList<(int X,
            int Y,
            int Width,
            int Height)> workAreas,
        Limits limits)
    {
        // The saved size is clamped before the overlap test, so visibility is judged on the size
        // the window will actually open at.
        var width = Math.Clamp(saved?.Width ?? limits.Width, limits.MinWidth, limits.MaxWidth);
        var height = Math.Clamp(saved?.Height ?? limits.Height, limits.MinHeight, limits.MaxHeight);
        if (saved is null) return (width, height, null, null);

        (int X, int Y, int Width, int Height)? best = null;
        long bestArea = 0;
        foreach (var area in workAreas)
        {
            var overlapWidth = Math.Min(saved.X + width, area.X + area.Width) - Math.Max(saved.X, area.X);
            var overlapHeight = Math.Min(saved.Y + height, area.Y + area.Height) - Math.Max(saved.Y, area.Y);
            // Rectangles that do not overlap give a negative width or height, so they count as
            // zero shared area.
            var shared = overlapWidth <= 0 || overlapHeight <= 0
                ? 0L
                : (long)overlapWidth * overlapHeight;
            // The screen holding the largest shared area wins; on a tie, the earlier screen is
            // kept.
            if (shared <= bestArea) continue;
            best = area;
            bestArea = shared;
        }
        // The window must lie at least half on the best screen. For a 420×640 window that means at
        // least 134400 shared pixels.
        if (best is not { } screen || bestArea * 2 < (long)width * height)
            return (width, height, null, null);
        return (width,
            height,
            Math.Clamp(saved.X,
                screen.X,
                Math.Max(screen.X, screen.X + screen.Width - width)),
            Math.Clamp(saved.Y,
                screen.Y,
                Math.Max(screen.Y, screen.Y + screen.Height - height)));
    }

    public sealed record Limits(int Width, int Height, int MinWidth, int MinHeight, int MaxWidth, int MaxHeight);
}
