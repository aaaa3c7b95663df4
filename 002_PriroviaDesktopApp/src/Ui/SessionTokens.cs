using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Prirovia.Desktop.App.Ui;

/// <summary>The session window's own palette and building blocks: the toolbar, menu, toasts and
/// cards drawn over the remote picture keep one look, apart from the main window's theme.</summary>
internal static class SessionTokens
{
    public static readonly FontFamily Font = new("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");
    public static readonly SolidColorBrush Ink = Freeze("#F2F2F2");
    public static readonly SolidColorBrush Muted = Freeze("#9A9A9A");
    public static readonly SolidColorBrush Primary = Freeze("#58D39A");
    public static readonly SolidColorBrush Danger = Freeze("#F08F82");
    public static readonly SolidColorBrush Surface = Freeze("#EB1B1B1B");
    public static readonly SolidColorBrush Raised = Freeze("#242424");
    public static readonly SolidColorBrush Border = Freeze("#33FFFFFF");
    public static readonly SolidColorBrush Selected = Freeze("#1FFFFFFF");
    public static readonly SolidColorBrush Scrim = Freeze("#99000000");

    /// <summary>A frozen brush of the given colour, safe to share across windows.</summary>
    public static SolidColorBrush Freeze(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>One line of text in the session font; no brush means ink.</summary>
    public static TextBlock Text(string text, double size = 13, Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text, FontSize = size, Foreground = brush ?? Ink, FontWeight = weight ?? FontWeights.Normal, FontFamily = Font,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Stroked 24×24 icon paths drawn at 18 pixels.</summary>
    public static UIElement Icon(Brush brush, params string[] paths)
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        foreach (var path in paths)
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(path), Stroke = brush, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
            });
        return new Viewbox { Width = 18, Height = 18, Child = canvas };
    }

    /// <summary>A borderless button that shows <paramref name="hover"/> under the pointer; string content
    /// becomes session text.</summary>
    public static Button Flat(object content, Brush hover, double radius, Thickness padding, double height = 34, Action? action = null)
    {
        var chrome = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        chrome.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(radius));
        chrome.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(System.Windows.Controls.Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(presenter);
        var button = new Button
        {
            Content = content is string text ? Text(text) : content, Height = height, Padding = padding,
            Background = Brushes.Transparent, Foreground = Ink, Cursor = Cursors.Hand, FocusVisualStyle = null,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = chrome }
        };
        button.MouseEnter += (_, _) => button.Background = hover;
        button.MouseLeave += (_, _) => button.Background = Brushes.Transparent;
        if (action is not null) button.Click += (_, _) => action();
        return button;
    }
}
