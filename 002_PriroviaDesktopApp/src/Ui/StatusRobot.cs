/*
 * Builds a status illustration by parsing an SVG resource, chosen by state, into nested WPF
 * canvases, paths and rectangles. It then attaches animations by element class: pulsing waves and
 * blinking eyes while connecting, and a robot squash plus confetti bursts for the ended state. The
 * confetti timing and trajectories are read from a shared CSS resource. When Windows turns
 * client-area animation off, each animation is skipped or replaced by a static pose. The file also
 * maps WPF keys to key names for forwarded keyboard events, asking the active layout for the
 * character of any key outside the fixed table.
 */
#nullable enable

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace Prirovia.Desktop.App.Ui;

/// <summary>Status illustration loaded from SVG assets and rendered as native WPF shapes and animations.</summary>
public sealed partial class StatusRobot : Viewbox {
    /// <summary>
    /// Only these three keys produce an illustration; State hides the control for any other value.
    /// </summary>
    private static readonly Dictionary<string, string> Sources = new() {
        ["connecting"] = "robot-connecting.svg", ["failed"] = "robot-failed.svg", ["ended"] = "robot-ended.svg",
    };
    /// <summary>
    /// Control points match the CSS ease and ease-out curves, used between confetti frames and for
    /// the robot squash.
    /// </summary>
    private static readonly KeySpline Ease = new(0.25, 0.1, 0.25, 1);
    private static readonly KeySpline EaseOut = new(0, 0, 0.58, 1);
    /// <summary>
    /// Stylesheet text, loaded on the first Burst and shared by all instances afterwards.
    /// </summary>
    private static string? css;
    private string? state;

    /// <summary>Illustration state (connecting, failed, ended); any other value hides the control.</summary>
    public string? State {
        get => state;
        set {
            // Assigning the current value again does nothing, so the illustration and its running
            // animations are not rebuilt.
            if (value == state) return;
            state = value;
            // A fresh canvas is built on each change, so animations restart from the beginning;
            // null or an unknown state leaves no child.
            Child = value is not null && Sources.TryGetValue(value, out var file) ? Build(value, file) : null;
            Visibility = Child is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public StatusRobot() {
        Width = 128;
        Height = 128;
        Stretch = Stretch.Uniform;
        Margin = new Thickness(0, 0, 0, 18);
        HorizontalAlignment = HorizontalAlignment.Center;
        IsHitTestVisible = false;
    }

    /// <summary>
    /// True when client-area animation is off; it is read anew on each Animate call.
    /// </summary>
    private static bool ReducedMotion => !SystemParameters.ClientAreaAnimation;

    private static string Read(string name) {
        var uri = new Uri("pack://application:,,,/Prirovia Remote;component/Assets/" + name);
        using var reader = new StreamReader(Application.GetResourceStream(uri)!.Stream);
        return reader.ReadToEnd();
    }

    private static Canvas Build(string kind, string file) {
        var xml = XElement.Parse(Read(file));
        // Splits on single spaces: a viewBox of "100 50 400 300" gives a 400 by 300 canvas whose
        // drawing is shifted 100 left and 50 up. Without the attribute the canvas is 512 by 512.
        var box = (xml.Attribute("viewBox")?.Value ?? "0 0 512 512")
            .Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        var canvas = new Canvas { Width = box[2], Height = box[3], ClipToBounds = true };
        // Shift the drawing by the viewBox origin so it starts at 0,0.
        var drawing = new Canvas { RenderTransform = new TranslateTransform(-box[0], -box[1]) };
        canvas.Children.Add(drawing);
        // Top-level elements inherit no fill, so a shape without a fill anywhere above it is
        // transparent.
        foreach (var child in xml.Elements()) Add(drawing, child, null, kind);
        return canvas;
    }

    /// <summary>Converts a color string to a brush; no color gives a transparent brush.</summary>
    private static Brush Fill(string? hex) =>
        hex is null ? Brushes.Transparent : (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    private static void Add(Panel parent, XElement element, string? inheritedFill, string kind) {
        var tag = element.Name.LocalName;
        var fill = element.Attribute("fill")?.Value ?? inheritedFill;
        var cls = element.Attribute("class")?.Value;
        // title and style carry no geometry and are dropped before any element is created.
        if (tag is "title" or "style") return;
        if (tag == "g") {
            var group = new Canvas();
            parent.Children.Add(group);
            // Children are added before the group is animated, so the eyes handler can later
            // measure the group's full drawn bounds.
            foreach (var child in element.Elements()) Add(group, child, fill, kind);
            Animate(group, cls, kind);
            return;
        }
        // Only path and rect become shapes; any other tag is dropped along with its class
        // animation.
        Shape? shape = tag switch {
            "path" => new System.Windows.Shapes.Path { Data = Geometry.Parse(element.Attribute("d")!.Value), Fill = Fill(fill) },
            "rect" => Rect(element, fill),
            _ => null,
        };
        if (shape is null) return;
        parent.Children.Add(shape);
        Animate(shape, cls, kind);
    }

    private static Shape Rect(XElement element, string? fill) {
        // A missing attribute counts as 0, so a rect without x or y sits at the drawing origin.
        double Number(string key) => double.Parse(element.Attribute(key)?.Value ?? "0", CultureInfo.InvariantCulture);
        var rect = new System.Windows.Shapes.Rectangle { Width = Number("width"), Height = Number("height"), Fill = Fill(fill) };
        Canvas.SetLeft(rect, Number("x"));
        Canvas.SetTop(rect, Number("y"));
        return rect;
    }

    /// <summary>
    /// Elements without a class, and everything in the failed illustration, stay static.
    /// </summary>
    private static void Animate(UIElement element, string? cls, string kind) {
        if (cls is null) return;
        var reduced = ReducedMotion;
        if (kind == "connecting") {
            if (cls is "inner-wave" or "outer-wave") {
                if (reduced) return;
                var peak = cls == "inner-wave" ? 0.18 : 0.40;
                // Discrete frames over 1.8 s: opacity is 0.12 until the peak, 1 until 73 %, then
                // 0.12 again. The inner wave lights at 0.324 s, the outer at 0.72 s, and both dim
                // at 1.314 s; with reduced motion they keep full opacity.
                Steps(element, OpacityProperty, 1.8, (0, 0.12), (peak, 1), (0.73, 0.12));
            } else if (cls == "eyes" && !reduced && element is FrameworkElement eyes) {
                // Deferred to Loaded because the descendant bounds used as the scale center are
                // only known once the group is in the visual tree.
                eyes.Loaded += (_, _) => {
                    var bounds = VisualTreeHelper.GetDescendantBounds(eyes);
                    // Scales vertically about the eyes' middle line; the X center is irrelevant
                    // because ScaleX stays 1.
                    var scale = new ScaleTransform(1, 1, 0, bounds.IsEmpty ? 0 : bounds.Top + bounds.Height / 2);
                    eyes.RenderTransform = scale;
                    var blink = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(3.6), RepeatBehavior = RepeatBehavior.Forever };
                    // The eyes stay open for 84 % of the 3.6 s cycle, then step to 0.45, 0.08 and
                    // 0.45, and reopen at 93 %.
                    foreach (var (percent, value) in new[] { (0.0, 1.0), (0.84, 0.45), (0.86, 0.08), (0.92, 0.45), (0.93, 1.0) })
                        blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(value, KeyTime.FromPercent(percent)));
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, blink);
                };
            }
            return;
        }
        if (kind != "ended") return;
        // Under reduced motion the confetti group is hidden entirely rather than left frozen.
        if (cls == "confetti" && reduced) { element.Visibility = Visibility.Collapsed; return; }
        if (cls == "robot" && !reduced) {
            // Single squash-and-settle: grow to 102.5 % and ease back to rest.
            var scale = new ScaleTransform(1, 1, 627, 760);
            element.RenderTransform = scale;
            var squash = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(0.6), FillBehavior = FillBehavior.HoldEnd };
            squash.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)));
            squash.KeyFrames.Add(new SplineDoubleKeyFrame(1.025, KeyTime.FromPercent(0.45), EaseOut));
            squash.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromPercent(1), EaseOut));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, squash);
            // One animation drives both axes, so the proportions hold; it starts at once, plays
            // once and rests at 1.
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, squash);
            return;
        }
        var match = Particle().Match(cls);
        if (match.Success && !reduced) { Burst(element, match.Value); return; }
        // With reduced motion, particles are hidden rather than left at their authored pose.
        if (Particle().IsMatch(cls)) element.Opacity = 0;
    }

    private static void Steps(UIElement element, DependencyProperty property, double seconds,
        params (double percent, double value)[] frames) {
        // Discrete frames hold each value until the next percent, giving steps rather than fades,
        // repeated forever.
        var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(seconds), RepeatBehavior = RepeatBehavior.Forever };
        foreach (var (percent, value) in frames) animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(value, KeyTime.FromPercent(percent)));
        element.BeginAnimation(property, animation);
    }

    /// <summary>
    /// \z rejects a trailing newline, so the class must be exactly p plus digits, such as p12.
    /// </summary>
    [GeneratedRegex(@"^p\d+\z")] private static partial Regex Particle();
    /// <summary>
    /// Expects minified rules such as ".p12{opacity:0;animation:prirovia-ended-burst12 1.2s 0.3s
    /// both}": group 1 is the class, group 2 the duration and group 3 the delay, in CSS shorthand
    /// order.
    /// </summary>
    [GeneratedRegex(@"\.(p\d+)\{opacity:0;animation:prirovia-ended-burst\d+ ([\d.]+)s ([\d.]+)s both\}")]
    private static partial Regex Timing();

    /// <summary>Plays one confetti particle's authored trajectory: opacity 0 until its burst delay, then
    /// visible while it walks the per-particle translate/rotate keyframes once over its duration.</summary>
    private static void Burst(UIElement element, string name) {
        css ??= Read("remote-status-illustration.css");
        var timing = Timing().Matches(css).FirstOrDefault(match => match.Groups[1].Value == name);
        // The keyframes are found by the particle's digits, so p12 looks up
        // prirovia-ended-burst12. The lazy match stops at the first "}}", where the last frame and
        // the at-rule close together.
        var walk = Regex.Match(css, "@keyframes prirovia-ended-burst" + name[1..] + @"\{(.*?)\}\}");
        if (timing is null || !walk.Success) { element.Opacity = 0; return; }
        var duration = double.Parse(timing.Groups[2].Value, CultureInfo.InvariantCulture);
        var begin = TimeSpan.FromSeconds(double.Parse(timing.Groups[3].Value, CultureInfo.InvariantCulture));
        // Appending "}" restores the brace that the terminator consumed. A frame like
        // "50%{transform:translate(12px,-30px) rotate(90deg)}" becomes (0.5, 12, -30, 90).
        var frames = Regex.Matches(walk.Groups[1].Value + "}", @"(\d+)%\{[^}]*?translate\(([-\d.]+)px,([-\d.]+)px\) rotate\(([-\d.]+)deg\)")
            .Select(m => (percent: double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 100,
                x: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                y: double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture),
                angle: double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture))).ToList();
        // A missing rule, keyframes block or usable frame leaves the particle hidden.
        if (frames.Count == 0) { element.Opacity = 0; return; }
        var rotate = new RotateTransform(frames[0].angle);
        var translate = new TranslateTransform(frames[0].x, frames[0].y);
        // The group applies rotate first and then translate, the same result as the CSS list
        // translate(...) rotate(...).
        element.RenderTransform = new TransformGroup { Children = { rotate, translate } };
        // Starting at the first frame's pose with opacity 0 keeps the particle hidden in place
        // during its delay.
        element.Opacity = 0;
        DoubleAnimationUsingKeyFrames Track(Func<(double percent, double x, double y, double angle), double> pick) {
            // All tracks share the duration, delay and Ease spline, so position and angle stay in
            // step; HoldEnd keeps the final pose.
            var track = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(duration), BeginTime = begin, FillBehavior = FillBehavior.HoldEnd };
            foreach (var frame in frames) track.KeyFrames.Add(new SplineDoubleKeyFrame(pick(frame), KeyTime.FromPercent(frame.percent), Ease));
            return track;
        }
        translate.BeginAnimation(TranslateTransform.XProperty, Track(f => f.x));
        translate.BeginAnimation(TranslateTransform.YProperty, Track(f => f.y));
        rotate.BeginAnimation(RotateTransform.AngleProperty, Track(f => f.angle));
        var visibility = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(duration), BeginTime = begin, FillBehavior = FillBehavior.HoldEnd };
        // With a duration of 1.2 s and a delay of 0.3 s, the particle is fully visible from 0.396
        // s to 1.164 s, then fades to 0 at 1.5 s and stays there.
        foreach (var (percent, value) in new[] { (0.0, 0.0), (0.08, 1.0), (0.4, 1.0), (0.72, 1.0), (1.0, 0.0) })
            visibility.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromPercent(percent), Ease));
        element.BeginAnimation(OpacityProperty, visibility);
    }
}

/// <summary>Maps local keys to the key names used by the forwarded keyboard events.</summary>
internal static class KeyText {
    /// <summary>Translates the virtual key to the represented character under the active keyboard layout.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] state, System.Text.StringBuilder buffer,
        int capacity, uint flags, nint layout);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    /// <summary>
    /// Left and right modifier variants share one name. F keys count from F1, so Key.F5 gives "F5",
    /// and every other key goes to Resolve.
    /// </summary>
    public static string Name(Key key, string code) => key switch {
        >= Key.F1 and <= Key.F24 => "F" + ((int)key - (int)Key.F1 + 1),
        Key.Escape => "Escape", Key.Tab => "Tab", Key.Enter => "Enter", Key.Back => "Backspace", Key.Delete => "Delete", Key.Insert => "Insert",
        Key.Home => "Home", Key.End => "End", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
        Key.Left => "ArrowLeft", Key.Right => "ArrowRight", Key.Up => "ArrowUp", Key.Down => "ArrowDown",
        Key.CapsLock => "CapsLock", Key.NumLock => "NumLock", Key.Scroll => "ScrollLock", Key.Pause => "Pause", Key.PrintScreen => "PrintScreen",
        Key.LeftShift or Key.RightShift => "Shift", Key.LeftCtrl or Key.RightCtrl => "Control",
        Key.LeftAlt or Key.RightAlt => "Alt", Key.LWin or Key.RWin => "Meta", Key.Apps => "ContextMenu",
        _ => Resolve(key, code),
    };

    /// <summary>
    /// Copies WPF's current Shift, Caps Lock and AltGr state into a key-state array and asks
    /// ToUnicodeEx for the character under the current thread's layout.
    /// </summary>
    private static string Resolve(Key key, string code) {
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var state = new byte[256];
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) state[0x10] = 0x80;
        if (Keyboard.IsKeyToggled(Key.CapsLock)) state[0x14] = 1;
        if (Keyboard.IsKeyDown(Key.RightAlt) && Keyboard.IsKeyDown(Key.LeftCtrl)) { state[0x11] = 0x80; state[0x12] = 0x80; }
        var buffer = new System.Text.StringBuilder(8);
        var count = ToUnicodeEx(unchecked((uint)virtualKey), 0, state, buffer, buffer.Capacity, 4, GetKeyboardLayout(0));
        // A negative count is reported as "Dead"; no character, or an empty code, gives
        // "Unidentified".
        return count < 0 ? "Dead" : count == 0 || code == "" ? "Unidentified" : buffer.ToString(0, count);
    }
}
