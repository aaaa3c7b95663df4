using System.Windows;
using System.Windows.Controls;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// The plans page's two columns: side by side, the left one wider, while the window is wide
/// enough; stacked, left over right, when it is not.
/// </summary>
internal sealed class PlanColumns : Panel
{
    private const double Gap = 40, SideBySide = 760, LeftShare = 0.54;

    /// <summary>
    /// An unbounded width, as inside a horizontal scroller, counts as wide.
    /// </summary>
    private bool Wide(Size available) => !double.IsFinite(available.Width) || available.Width >= SideBySide;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Only exactly two children go side by side; any other count stacks.
        if (Wide(availableSize) && InternalChildren.Count == 2)
        {
            var width = double.IsFinite(availableSize.Width) ? availableSize.Width : SideBySide;
            // For a width of 1000 the left column gets (1000-40)*0.54 = 518.4 and the right gets
            // 441.6.
            var left = (width - Gap) * LeftShare;
            InternalChildren[0].Measure(new Size(left, availableSize.Height));
            InternalChildren[1].Measure(new Size(width - Gap - left, availableSize.Height));
            return new Size(width, Math.Max(InternalChildren[0].DesiredSize.Height, InternalChildren[1].DesiredSize.Height));
        }
        double height = 0, widest = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            // The half gap of 20 goes between children only: it is added once some height has
            // accumulated.
            height += child.DesiredSize.Height + (height > 0 ? Gap / 2 : 0);
            widest = Math.Max(widest, child.DesiredSize.Width);
        }
        return new Size(widest, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Wide(finalSize) && InternalChildren.Count == 2)
        {
            // The arrange pass repeats the measure split, so both columns keep the widths they
            // were measured at.
            var left = (finalSize.Width - Gap) * LeftShare;
            InternalChildren[0].Arrange(new Rect(0, 0, left, finalSize.Height));
            InternalChildren[1].Arrange(new Rect(left + Gap, 0, finalSize.Width - Gap - left, finalSize.Height));
            return finalSize;
        }
        double top = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(new Rect(0, top, finalSize.Width, child.DesiredSize.Height));
            // This also advances past the last child, but no later child uses the value.
            top += child.DesiredSize.Height + Gap / 2;
        }
        return finalSize;
    }
}
