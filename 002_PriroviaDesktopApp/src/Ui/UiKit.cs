/*
 * Builds WPF elements in code from theme resource keys, with no XAML. B, S and F look those keys
 * up in Theme.Shared, which keeps one dictionary per thread, and the text, card, button and switch
 * factories all rely on them. The path constants are stroke geometry drawn in a 24×24 box; Icon
 * parses them and scales them with a Viewbox. LaunchRobotImage reads an embedded JSON resource
 * through BuildLaunchRobot and caches the frozen DrawingImage for LaunchRobot. Stack and Columns,
 * together with Auto, Star and Px, put the resulting parts together into layouts.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Shapes;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using Control = System.Windows.Controls.Control;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Viewbox = System.Windows.Controls.Viewbox;
using Path = System.Windows.Shapes.Path;

namespace Prirovia.Desktop.App.Ui;

// Icon paths, colour helpers and composite building blocks.
internal static class UiKit
{
	/// <summary>
	/// Each path is parsed by Icon into a 24×24 canvas. Coordinates outside 0–24 would fall outside
	/// the canvas and still be drawn, but the Viewbox would scale them unevenly.
	/// </summary>
	public const string MonitorPath = "M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4";
	public const string LaptopPath = "M6 5h12a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2z M2 19h20";
	public const string RefreshPath = "M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5";
	public const string BackPath = "m15 6-6 6 6 6";
	public const string ChevronPath = "m9 6 6 6-6 6";
	public const string MenuPath = "M4 7h16M4 12h16M4 17h16";
	public const string TrashPath = "M4 7h16M10 11v6m4-6v6M6 7l1 13h10l1-13M9 7V4h6v3";
	public const string RobotPath = "M7 5h10a3 3 0 0 1 3 3v6a3 3 0 0 1-3 3H7a3 3 0 0 1-3-3V8a3 3 0 0 1 3-3z M9 10h.01M15 10h.01M9 14h6M12 2v3";
	public const string RemovedPath = "M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4M10 8.5l4 4m0-4-4 4";
	public const string HostedPath = "M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4m-5-9 3 3 7-6";
	public const string CollapsePath = "M5.5 4.5h13a2 2 0 0 1 2 2v11a2 2 0 0 1-2 2h-13a2 2 0 0 1-2-2v-11a2 2 0 0 1 2-2z M14.5 4.5v15M8 9.5l2.5 2.5L8 14.5";
	public const string PhonePath = "M9.2 2.5h5.6a2.2 2.2 0 0 1 2.2 2.2v14.6a2.2 2.2 0 0 1-2.2 2.2H9.2A2.2 2.2 0 0 1 7 19.3V4.7a2.2 2.2 0 0 1 2.2-2.2z M11 18.5h2";
	public const string RestartPath = "M19.5 12a7.5 7.5 0 1 1-2.2-5.3M19.5 4.5v4h-4";
	public const string DismissPath = "M7 7l10 10M17 7 7 17";
	public const string BellPath = "M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9 M10.3 21a1.94 1.94 0 0 0 3.4 0";
	public const string CopyPath = "M10 9h8a1.5 1.5 0 0 1 1.5 1.5v8A1.5 1.5 0 0 1 18 20h-8a1.5 1.5 0 0 1-1.5-1.5v-8A1.5 1.5 0 0 1 10 9z M15.5 9V6A1.5 1.5 0 0 0 14 4.5H6A1.5 1.5 0 0 0 4.5 6v8A1.5 1.5 0 0 0 6 15.5h2.5";
	public const string TabletPath = "M6.4 2.5h11.2a2.4 2.4 0 0 1 2.4 2.4v14.2a2.4 2.4 0 0 1-2.4 2.4H6.4A2.4 2.4 0 0 1 4 19.1V4.9a2.4 2.4 0 0 1 2.4-2.4z M11 18.5h2";
	public const string DevicesPath = "M3.5 4h11a1.5 1.5 0 0 1 1.5 1.5v7a1.5 1.5 0 0 1-1.5 1.5h-11A1.5 1.5 0 0 1 2 12.5v-7A1.5 1.5 0 0 1 3.5 4z M6 18h6M9 14v4 M18.2 8h3.1a1.2 1.2 0 0 1 1.2 1.2v8.6a1.2 1.2 0 0 1-1.2 1.2h-3.1a1.2 1.2 0 0 1-1.2-1.2V9.2A1.2 1.2 0 0 1 18.2 8z";
	public const string AccountPath = "M15.5 8a3.5 3.5 0 1 1-7 0a3.5 3.5 0 1 1 7 0z M5 20c.8-3.6 3.6-5.5 7-5.5s6.2 1.9 7 5.5";
	public const string TerminalPath = "M4.5 4.5h15a1.5 1.5 0 0 1 1.5 1.5v12a1.5 1.5 0 0 1-1.5 1.5h-15A1.5 1.5 0 0 1 3 18V6a1.5 1.5 0 0 1 1.5-1.5z M7 9.5l3 2.5-3 2.5 M12.5 15h4.5";
	public const string CheckCirclePath = "M21 12a9 9 0 1 1-18 0a9 9 0 1 1 18 0z M8 12.4l2.8 2.8L16.2 9.8";

	/// <summary>
	/// Theme keys resolve against the calling thread's shared Theme, so these lookups never touch a
	/// dictionary built on another thread.
	/// </summary>
	public static Brush B(string key) => (Brush)Theme.Shared[key];
	/// <summary>
	/// BrushConverter turns a colour string into a new, unfrozen SolidColorBrush. BuildLaunchRobot
	/// freezes the brushes it gets from here.
	/// </summary>
	public static SolidColorBrush Hex(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
	public static Style S(string key) => (Style)Theme.Shared[key];
	public static FontFamily F(string key) => (FontFamily)Theme.Shared[key];

	/// <summary>
	/// The trimming tooltip is added by default, and lineHeight is a multiplier of size rather than
	/// pixels.
	/// </summary>
	public static TextBlock Text(string text, double size, string brush = "Text", double? lineHeight = null, FontWeight? weight = null)
	{
		var block = new TextBlock
		{
			Text = text, FontSize = size, Foreground = B(brush),
			FontWeight = weight ?? FontWeights.Normal,
			TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
			VerticalAlignment = VerticalAlignment.Center
		};
		// Fixed line height keeps glyph metrics stable across the shifting runtime fallback chain. Text that
		// no longer fits its box keeps its full value in the tooltip; untruncated labels stay tooltip-free.
		if (lineHeight is { } line) { block.LineHeight = Math.Round(size * line, 2); block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight; }
		// The tooltip is rechecked on every resize, so it appears or disappears as the text starts
		// or stops fitting.
		block.SizeChanged += (_, _) => block.ToolTip = IsTrimmed(block) ? block.Text : null;
		return block;
	}

	public static TextBlock Para(string text, double size, string brush = "Muted", double lineHeight = 1.5)
	{
		// Text builds the block and its tooltip handler first. Wrapping and trimming are then
		// overridden, and because trimming is None, IsTrimmed always returns false for paragraphs.
		var block = Text(text, size, brush, lineHeight);
		block.TextWrapping = TextWrapping.Wrap;
		block.TextTrimming = TextTrimming.None;
		return block;
	}

	static bool IsTrimmed(TextBlock block)
	{
		// Before the first layout ActualWidth is 0, so no tooltip is shown until the block has a
		// real size.
		if (block.TextTrimming == TextTrimming.None || block.ActualWidth <= 0) return false;
		// Measuring against unlimited space gives the text's natural single-line width.
		block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		// The half-pixel slack stops sub-pixel rounding from counting as trimmed, so a natural
		// width of 120.3 in a 120-wide box still shows no tooltip.
		return block.DesiredSize.Width > block.ActualWidth + 0.5;
	}

	/// <summary>
	/// Padding defaults to zero, so the child touches the 1-pixel border unless a padding is
	/// passed.
	/// </summary>
	public static Border Card(UIElement child, double radius = 14, string background = "Surface", string border = "BorderStrong", Thickness? padding = null) => new()
	{
		Child = child, CornerRadius = new CornerRadius(radius), Background = B(background), BorderBrush = B(border),
		BorderThickness = new Thickness(1), Padding = padding ?? new Thickness(0), SnapsToDevicePixels = true
	};

	// Render-clips to the element's rounded shape. A fixed highlight rectangle otherwise paints square corners over it.
	public static void RoundClip(FrameworkElement element, double radius) =>
		element.SizeChanged += (_, _) => element.Clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);

	public static Border Divider(string brush = "Border") => new() { Height = 1, Background = B(brush), SnapsToDevicePixels = true };

	public static Ellipse Dot(double size, Brush fill) => new() { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

	/// <summary>
	/// Height, font size and padding are only set when given, so otherwise the named style's values
	/// apply. The click callback is adapted to the Click event without its sender or arguments.
	/// </summary>
	public static Button Button(string label, string style = "MiniButton", Action? click = null, double? height = null, double? fontSize = null, Thickness? padding = null)
	{
		var button = new Button { Content = label, Style = S(style) };
		if (height is { } h) button.Height = h;
		if (fontSize is { } f) button.FontSize = f;
		if (padding is { } p) button.Padding = p;
		if (click is not null) button.Click += (_, _) => click();
		return button;
	}

	public static Button IconButton(UIElement icon, string tooltip, Action? click = null, double size = 36, string hover = "Raised", string brush = "Muted")
	{
		// The hover key is resolved to a brush and stored in Tag. Foreground is set here so that
		// icons bound to it, such as Icon with no brush or MoreIcon, pick up this tint.
		var button = new Button { Content = icon, Style = S("IconButton"), Width = size, Height = size, ToolTip = tooltip, Tag = B(hover), Foreground = B(brush) };
		if (click is not null) button.Click += (_, _) => click();
		return button;
	}

	public static ToggleButton Switch(bool isChecked, bool enabled, string label, Action toggle)
	{
		var button = new ToggleButton { Style = S("Switch"), IsChecked = isChecked, IsEnabled = enabled };
		// The switch has no visible text, so the label is exposed only as its automation name.
		AutomationProperties.SetName(button, label);
		// ToggleButton flips IsChecked before Click is raised. Resetting it to the constructed
		// value means the visual state changes only when the caller rebuilds the switch with a new
		// isChecked after toggle.
		button.Click += (_, _) => { button.IsChecked = isChecked; toggle(); };
		return button;
	}

	// XAML-free icon factory: stroke-only icons delivered as geometry data, tinted by the host's Foreground.
	public static FrameworkElement Icon(string path, double size = 20, string? brush = null, double stroke = 1.6)
	{
		// Stretch.None keeps the path in its own 24-unit coordinates, so the canvas and Viewbox
		// alone decide the final scale.
		var glyph = new Path
		{
			Data = Geometry.Parse(path),
			StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
			StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None, SnapsToDevicePixels = false
		};
		// With no brush key, the stroke follows the Foreground of the nearest enclosing Control,
		// so an icon inside IconButton takes that button's tint.
		if (brush is null)
			glyph.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
		else
			glyph.Stroke = B(brush);
		var canvas = new Canvas { Width = 24, Height = 24 };
		canvas.Children.Add(glyph);
		// The Viewbox scales the fixed 24×24 canvas down to size; at the default of 20, every
		// coordinate is multiplied by 20/24.
		return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform };
	}

	// Overflow mark: three filled dots.
	public static FrameworkElement MoreIcon(double size = 18)
	{
		var canvas = new Canvas { Width = 24, Height = 24 };
		foreach (var x in new double[] { 5.5, 12, 18.5 })
		{
			// Each dot is 3.2 across, so a left edge of x − 1.6 and a top of 10.4 centre it on (x,
			// 12), the canvas's vertical middle.
			var dot = new Ellipse { Width = 3.2, Height = 3.2 };
			// Dots bind their fill, not a stroke, to the ancestor Control's Foreground, just as
			// unbrushed icons do.
			dot.SetBinding(Shape.FillProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
			Canvas.SetLeft(dot, x - 1.6); Canvas.SetTop(dot, 10.4);
			canvas.Children.Add(dot);
		}
		return new Viewbox { Width = size, Height = size, Child = canvas };
	}

	// Rounded icon tile (device-list badge and the like).
	public static Border IconTile(string path, double size = 40, string brush = "Accent") => new()
	{
		Width = size, Height = size, CornerRadius = new CornerRadius(12),
		Background = B("IconTile"),
		Child = Icon(path, 20, brush),
		VerticalAlignment = VerticalAlignment.Center
	};

	public static ImageSource? AppIcon()
	{
		try
		{
			// Freezing makes the frame shareable across threads. Load failures of the listed kinds
			// return null rather than throwing, so callers must handle a missing icon.
			var frame = BitmapFrame.Create(new Uri("pack://application:,,,/Prirovia Remote;component/Assets/prirovia-icon.ico", UriKind.Absolute));
			frame.Freeze();
			return frame;
		}
		catch (Exception exception) when (exception is IOException or UriFormatException or NotSupportedException) { return null; }
	}

	public static ImageSource? Asset(string name)
	{
		try
		{
			var image = new BitmapImage();
			image.BeginInit();
			image.UriSource = new Uri("pack://application:,,,/Prirovia Remote;component/Assets/" + name, UriKind.Absolute);
			// With OnLoad, the whole image is decoded during EndInit, so nothing stays open after
			// this method returns and Freeze can succeed.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.EndInit();
			image.Freeze();
			return image;
		}
		catch (Exception exception) when (exception is IOException or UriFormatException or NotSupportedException) { return null; }
	}

	public static FrameworkElement LaunchRobot(double width)
	{
		var image = new Image
		{
			Source = LaunchRobotImage(), Width = width, Height = Math.Round(width * 334 / 320),
			Stretch = Stretch.Uniform, SnapsToDevicePixels = true
		};
		// Aliased edges keep the rectangle-built artwork sharp instead of blurring the seams
		// between its rects.
		RenderOptions.SetEdgeMode(image, EdgeMode.Aliased);
		return image;
	}

	/// <summary>
	/// Holds one frozen image per process; unlike Theme.Shared it is not per-thread, because a
	/// frozen DrawingImage can be shared.
	/// </summary>
	static DrawingImage? launchRobot;

	// Replays the LaunchRobot artwork's bounds-relative rects from the embedded JSON as a frozen, cached DrawingImage.
	internal static DrawingImage? LaunchRobotImage()
	{
		// Only a successful build is cached. A missing resource or a parse failure returns null
		// and is retried on the next call.
		if (launchRobot is not null) return launchRobot;
		try
		{
			using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prirovia.Desktop.App.LaunchRobot.json");
			if (resource is null) return null;
			launchRobot = BuildLaunchRobot(JsonNode.Parse(resource)!);
			return launchRobot;
		}
		catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException or FormatException) { return null; }
	}

	internal static DrawingImage BuildLaunchRobot(JsonNode art)
	{
		// The bbox origin is subtracted from every rect, so the artwork is drawn starting at (0,
		// 0).
		var bounds = art["bbox"]!;
		double x = (double)bounds["x"]!, y = (double)bounds["y"]!, width = (double)bounds["width"]!, height = (double)bounds["height"]!;
		var colors = art["colors"]!.AsObject();
		var drawing = new DrawingGroup();
		// The transparent rect covering width × height fixes the drawing's bounds to the full
		// bbox, even when no coloured rect reaches an edge.
		drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, width, height))));
		foreach (var colorGroup in art["groups"]!.AsArray())
		{
			var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
			foreach (var rect in colorGroup!["rects"]!.AsArray())
			{
				var values = rect!.AsArray();
				// Each entry is [x, y, w, h] in the source coordinates. For example, with a bbox
				// origin of (10, 20), [12, 25, 4, 2] becomes Rect(2, 5, 4, 2).
				geometry.Children.Add(new RectangleGeometry(new Rect((double)values[0]! - x, (double)values[1]! - y, (double)values[2]!, (double)values[3]!)));
			}
			// A group's "color" value is a key into the colors object, which maps it to a colour
			// string for Hex.
			var brush = Hex((string)colors[(string)colorGroup["color"]!]!);
			brush.Freeze();
			drawing.Children.Add(new GeometryDrawing(brush, null, geometry));
		}
		var image = new DrawingImage(drawing);
		image.Freeze();
		return image;
	}

	/// <summary>
	/// The gradient keeps the same RGB throughout and fades from alpha 46 at the centre to 0 at the
	/// rim, so only opacity changes. The glow takes no hit-testing, so it never blocks clicks.
	/// </summary>
	public static Ellipse Glow(double top, double width = 360, double height = 260) => new()
	{
		Width = width, Height = height, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
		Margin = new Thickness(0, top, 0, 0), IsHitTestVisible = false,
		Fill = new RadialGradientBrush(Color.FromArgb(46, 88, 211, 154), Color.FromArgb(0, 88, 211, 154))
	};

	public static StackPanel Stack(Orientation orientation, params UIElement[] children)
	{
		var panel = new StackPanel { Orientation = orientation };
		foreach (var child in children) panel.Children.Add(child);
		return panel;
	}

	/// <summary>
	/// Child i goes into column i, so children must be listed in column order. If there are more
	/// children than widths, Grid places the extra ones in the last column.
	/// </summary>
	public static Grid Columns(IReadOnlyList<GridLength> widths, params UIElement[] children)
	{
		var grid = new Grid();
		foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
		for (var i = 0; i < children.Length; i++)
		{
			Grid.SetColumn(children[i], i);
			grid.Children.Add(children[i]);
		}
		return grid;
	}

	public static readonly GridLength Auto = GridLength.Auto;
	/// <summary>
	/// A single star share; with Columns it takes whatever width the Auto and Px columns leave.
	/// </summary>
	public static readonly GridLength Star = new(1, GridUnitType.Star);
	public static GridLength Px(double value) => new(value);
}
