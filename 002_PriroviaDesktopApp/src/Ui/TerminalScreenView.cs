using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Prirovia.Desktop.Terminal;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// Draws the remote terminal's scrollback and screen as monospaced cells, with the cursor and a
/// mouse selection that copies as text. It sits in a scroller and keeps to the bottom while the
/// view is there.
/// </summary>
internal sealed class TerminalScreenView : FrameworkElement
{
    public static readonly Color Background = Color.FromRgb(0x0C, 0x0C, 0x0C);
    private const double FontSize = 12.5, LineHeight = 16.875;
    private static readonly Color Foreground = Color.FromRgb(0xD4, 0xD4, 0xD4);
    // The sixteen basic colours, in the order of their numbers.
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x1E, 0x1E, 0x1E), Color.FromRgb(0xE0, 0x6C, 0x75), Color.FromRgb(0x98, 0xC3, 0x79), Color.FromRgb(0xE5, 0xC0, 0x7B),
        Color.FromRgb(0x61, 0xAF, 0xEF), Color.FromRgb(0xC6, 0x78, 0xDD), Color.FromRgb(0x56, 0xB6, 0xC2), Color.FromRgb(0xD4, 0xD4, 0xD4),
        Color.FromRgb(0x6B, 0x6B, 0x6B), Color.FromRgb(0xF0, 0x8F, 0x82), Color.FromRgb(0xA8, 0xE0, 0x8A), Color.FromRgb(0xF0, 0xD3, 0x8E),
        Color.FromRgb(0x7F, 0xC1, 0xF5), Color.FromRgb(0xD8, 0x95, 0xEA), Color.FromRgb(0x6E, 0xD3, 0xDD), Color.FromRgb(0xFF, 0xFF, 0xFF),
    ];
    private static readonly Typeface Face = new(new FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface BoldFace = new(Face.FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface ItalicFace = new(Face.FontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);

    private readonly Func<TerminalScreenModel> source;
    private (int Line, int Column)? anchor, extent;

    public TerminalScreenView(Func<TerminalScreenModel> source)
    {
        this.source = source;
        Focusable = true;
        Cursor = Cursors.IBeam;
        // Every cell has the width of one "M" in this font, measured at one pixel per unit. Wide
        // characters take two of these cells.
        CellWidth = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, FontSize, Brushes.White, 1).WidthIncludingTrailingWhitespace;
    }

    /// <summary>The width of one cell in device-independent units.</summary>
    public double CellWidth { get; }

    /// <summary>The cursor is drawn solid while the terminal input has focus, as an outline otherwise.</summary>
    public bool FocusedCursor { get; set; }

    /// <summary>
    /// History comes first, so a line index is History.Count plus a screen row. The measure, cursor
    /// and selection code all rely on this order.
    /// </summary>
    private List<List<TerminalRun>> Lines(TerminalScreenModel screen) => [.. screen.History, .. screen.Screen];

    /// <summary>Redraws after the model changed; a full refresh also drops the selection. A view
    /// scrolled to the bottom stays there.</summary>
    public void Refresh(bool full)
    {
        if (full) ClearSelection();
        var scroller = Parent as System.Windows.Controls.ScrollViewer;
        // This is read before the measure is invalidated, because the new content raises
        // ScrollableHeight. The one-unit slack absorbs rounding. With no scroller the view counts
        // as at the bottom.
        var atBottom = scroller is null || scroller.VerticalOffset >= scroller.ScrollableHeight - 1;
        InvalidateMeasure();
        InvalidateVisual();
        // Loaded priority runs after the pending layout, so ScrollToEnd sees the new height.
        if (atBottom) scroller?.Dispatcher.BeginInvoke(scroller.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void ClearSelection()
    {
        if (anchor is null) return;
        anchor = extent = null;
        InvalidateVisual();
    }

    /// <summary>Copies the selected cells as text, one line per row.</summary>
    public void CopySelection()
    {
        if (anchor is not { } start || extent is not { } end) return;
        // A drag upwards or to the left leaves the anchor after the extent. Swapping makes start
        // come first.
        if ((end.Line, end.Column).CompareTo((start.Line, start.Column)) < 0) (start, end) = (end, start);
        var lines = Lines(source());
        var text = new StringBuilder();
        // CellAt has no upper clamp, so a selection may reach past the last line. Those rows are
        // skipped.
        for (var line = start.Line; line <= end.Line && line < lines.Count; line++)
        {
            var cells = Cells(lines[line]);
            var from = line == start.Line ? start.Column : 0;
            // The end column is exclusive, matching the half-open test in OnRender.
            var to = line == end.Line ? end.Column : cells.Count;
            // The Math.Max guard covers a start column past the end of a short line. The empty
            // second half of a wide character adds nothing. TrimEnd drops trailing padding spaces.
            text.Append(string.Concat(cells.Skip(from).Take(Math.Max(0, to - from)).Select(cell => cell.Text)).TrimEnd());
            if (line < end.Line) text.Append(Environment.NewLine);
        }
        // SetText throws COMException while another process holds the clipboard. The copy is then
        // silently dropped.
        try { Clipboard.SetText(text.ToString()); }
        catch (COMException) { }
    }

    /// <summary>Each code point of a line with its run and the cells it covers; wide characters
    /// take two cells, the second holding nothing.</summary>
    private static List<(string Text, TerminalRun Run)> Cells(List<TerminalRun> runs)
    {
        var cells = new List<(string, TerminalRun)>();
        foreach (var run in runs)
            foreach (var character in TerminalScreenRules.CodePoints(TerminalScreenRules.Style(run).Text))
            {
                var width = TerminalScreenRules.CellWidth(character);
                // Zero-width code points get no cell, so they are neither drawn nor copied.
                if (width == 0) continue;
                cells.Add((character, run));
                // The empty filler keeps list positions equal to screen columns.
                if (width == 2) cells.Add(("", run));
            }
        return cells;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var screen = source();
        // The height covers every screen row even when Screen holds fewer lines.
        return new Size(screen.Cols * CellWidth, (screen.History.Count + screen.Rows) * LineHeight);
    }

    protected override void OnRender(DrawingContext context)
    {
        var screen = source();
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        context.DrawRectangle(new SolidColorBrush(Background), null, new Rect(RenderSize));
        var lines = Lines(screen);
        var selection = SelectionRange();
        for (var line = 0; line < lines.Count; line++)
        {
            var y = line * LineHeight;
            var column = 0;
            foreach (var (text, run) in Cells(lines[line]))
            {
                var style = TerminalScreenRules.Style(run);
                // From is inclusive and to is exclusive. A selection of "from (0,2) to (0,5)"
                // highlights columns 2, 3 and 4.
                var selected = selection is var (from, to) && (line, column).CompareTo(from) >= 0 && (line, column).CompareTo(to) < 0;
                var cell = new Rect(column * CellWidth, y, CellWidth, LineHeight);
                if (selected) context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x66, 0x3C, 0x8E, 0x69)), null, cell);
                else if (style.Background is { } background) context.DrawRectangle(new SolidColorBrush(Resolve(background, Background)), null, cell);
                // Fillers and spaces draw no glyph, but their background or selection is still
                // painted above.
                if (text.Length > 0 && text != " ")
                {
                    var color = Resolve(style.Color, Foreground);
                    // Dim text keeps its colour at about 60% opacity.
                    if (style.Classes.Contains("terminal-run-dim")) color.A = 0x99;
                    // Bold comes from the run's attributes and takes precedence over italic. The
                    // two are never combined.
                    var face = (run.Attrs & TerminalScreenRules.Bold) != 0 ? BoldFace : style.Classes.Contains("terminal-run-italic") ? ItalicFace : Face;
                    var glyphs = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, FontSize, new SolidColorBrush(color), dip);
                    if (style.Classes.Contains("terminal-run-underline")) glyphs.SetTextDecorations(TextDecorations.Underline);
                    // This call replaces the underline, so a run with both shows only the strike.
                    if (style.Classes.Contains("terminal-run-strike")) glyphs.SetTextDecorations(TextDecorations.Strikethrough);
                    // The glyph is centred vertically in the line.
                    context.DrawText(glyphs, new Point(cell.X, y + (LineHeight - glyphs.Height) / 2));
                }
                column++;
            }
        }
        if (screen.Cursor.Visible && screen.State == "running")
        {
            // The cursor row is offset by the history length, the same as the line indices.
            var cursor = new Rect(screen.Cursor.X * CellWidth, (screen.History.Count + screen.Cursor.Y) * LineHeight, CellWidth, LineHeight);
            var ink = new SolidColorBrush(Foreground);
            if (FocusedCursor) context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xB0, Foreground.R, Foreground.G, Foreground.B)), null, cursor);
            else context.DrawRectangle(null, new Pen(ink, 1), new Rect(cursor.X + 0.5, cursor.Y + 0.5, cursor.Width - 1, cursor.Height - 1));
        }
    }

    /// <summary>Turns a style colour (a palette variable, an rgb() value or a theme default) into a colour.</summary>
    private static Color Resolve(string? value, Color fallback)
    {
        // TerminalText always gives the foreground, even where a background is being resolved.
        if (value is null || value == TerminalScreenRules.TerminalText) return value is null ? fallback : Foreground;
        if (value == TerminalScreenRules.TerminalBg) return Background;
        // "var(--term-" is 11 characters long. The span drops it and the closing ")", so
        // "var(--term-3)" reads 3. NumberStyles.None rejects signs and spaces.
        if (value.StartsWith("var(--term-", StringComparison.Ordinal)
            && int.TryParse(value.AsSpan(11, value.Length - 12), NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index < Palette.Length)
            return Palette[index];
        if (value.StartsWith("rgb(", StringComparison.Ordinal))
        {
            // For "rgb(12, 34, 56)" this drops "rgb(" and the last character and splits on commas.
            // Any part that is not a byte makes the fallback apply.
            var parts = value[4..^1].Split(',');
            if (parts.Length == 3 && parts.All(part => byte.TryParse(part.Trim(), CultureInfo.InvariantCulture, out _)))
                return Color.FromRgb(byte.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), byte.Parse(parts[1].Trim(), CultureInfo.InvariantCulture), byte.Parse(parts[2].Trim(), CultureInfo.InvariantCulture));
        }
        return fallback;
    }

    private ((int, int) From, (int, int) To)? SelectionRange()
    {
        // A click without a drag leaves anchor equal to extent, which gives no selection.
        if (anchor is not { } start || extent is not { } end || start == end) return null;
        return (start.Line, start.Column).CompareTo((end.Line, end.Column)) <= 0 ? (start, end) : (end, start);
    }

    private (int Line, int Column) CellAt(Point point) =>
        (Math.Max(0, (int)(point.Y / LineHeight)), Math.Max(0, (int)Math.Round(point.X / CellWidth)));

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        anchor = extent = CellAt(e.GetPosition(this));
        // Capture keeps move events coming while the drag leaves the view.
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured) return;
        extent = CellAt(e.GetPosition(this));
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
    }
}
