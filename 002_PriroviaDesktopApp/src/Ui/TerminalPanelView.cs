/*
 * Builds and drives a WPF terminal panel. It has a head with a state dot, a device name and
 * command, end and collapse buttons; a tab strip with an add button; an optional local address
 * hint; the terminal screen; and a status footer. The view model raises Changed with flags;
 * OnModelChanged merges them and posts one Render at Render priority, which calls only the partial
 * renderers whose flags are set. Keyboard input goes through a hidden 1x1 text box. Key presses
 * reach the model as DOM-style key names through DomKey, and typed or IME-committed text reaches
 * it in batches through ScheduleFlush. A window-level mouse-down handler, hooked on Loaded and
 * removed on Unloaded, closes the command menu when the user clicks outside it.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// The panel is a Border whose only child is the layout grid. Its RenderTransform is the slide
/// transform, so SlideAsync moves the whole panel sideways without changing its layout.
/// </summary>
public sealed class TerminalPanelView : Border
{
    /// <summary>
    /// Supplies every value the panel shows and receives every user action; its Changed event is
    /// the only trigger for re-rendering after construction.
    /// </summary>
    private readonly TerminalPanelViewModel model;

    private readonly Grid layout;
    private readonly Border head;
    private readonly Ellipse dot;
    private readonly TextBlock device;
    private readonly Button commands;
    private readonly Button end;
    private readonly Button close;
    private readonly Border tabsBand;
    private readonly StackPanel tabsPanel;
    private readonly ScrollViewer tabsScroller;
    private readonly Button add;
    private readonly ScrollViewer screenScroller;
    private readonly Border focusRing;
    private readonly TerminalScreenView screen;
    private readonly TextBox input;
    private readonly TextBlock status;
    private readonly Button retry;
    private readonly TextBlock size;
    private readonly Border menu;
    private readonly Border hint;
    private readonly Button hintOpen;
    private readonly Button hintDismiss;
    /// <summary>
    /// SlideAsync animates its X between the panel width (off to the right) and zero (in place).
    /// </summary>
    private readonly TranslateTransform slide = new();

    /// <summary>
    /// The screen model last handed to the screen view. Render compares it by reference with
    /// model.Screen, and a different object gets a full refresh instead of a partial one.
    /// </summary>
    private TerminalScreenModel? shownModel;
    /// <summary>
    /// True while a render is posted and not yet run; further Changed events only OR their flags
    /// into pending.
    /// </summary>
    private bool renderQueued;
    /// <summary>
    /// Same guard for the posted text flush, so a burst of TextChanged events leads to a single
    /// TextInput call.
    /// </summary>
    private bool flushQueued;
    /// <summary>
    /// True while an input method composition holds uncommitted text. Key handling and text
    /// flushing both stand aside until the commit clears it.
    /// </summary>
    private bool composing;
    /// <summary>
    /// Set while RenderTabs detaches and rebuilds the tab items, so the rename box losing focus
    /// during the rebuild does not commit the rename.
    /// </summary>
    private bool rebuildingTabs;
    /// <summary>
    /// The live rename text box, the tab id it edits and its finish callback. They are kept across
    /// tab rebuilds so a rename in progress keeps its text, and cleared once no tab is renaming.
    /// </summary>
    private TextBox? renameBox;
    private string? renameId;
    private Action<bool>? renameFinish;
    /// <summary>
    /// The title TextBlock is a constructor local, so this closure is how a Head render re-reads
    /// TerminalPanelViewModel.Title.
    /// </summary>
    private readonly Action refreshTitle;
    /// <summary>
    /// Change flags gathered between Changed events and the posted render. OR-ing them means no
    /// change is lost when several arrive before the render runs.
    /// </summary>
    private TerminalPanelChange pending;
    /// <summary>
    /// Built once by RenameTemplate, sealed, and shared by every rename field.
    /// </summary>
    private static ControlTemplate? renameTemplate;
    /// <summary>
    /// Win32 call that turns a virtual key plus a key-state table into characters under a keyboard
    /// layout. DomKey uses it for keys with no fixed name.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState,
        [Out] StringBuilder buffer, int size, uint flags, nint layout);

    /// <summary>
    /// Passing 0, as DomKey does, returns the layout of the calling thread.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    public TerminalPanelViewModel Model => model;
    internal TerminalScreenView Screen => screen;
    internal TextBox Input => input;
    /// <summary>
    /// Any value other than "expanded" gets the collapsed styling in SetMode.
    /// </summary>
    public string Mode { get; private set; } = "collapsed";
    public bool InputFocused => input.IsKeyboardFocused;

    /// <param name="collapse">What the collapse button does: the owner hides the panel.</param>
    public TerminalPanelView(TerminalPanelViewModel model, Action collapse)
    {
        // The whole tree is built once here. Later renders only change properties, or replace the
        // children of the tab strip and the menu.
        this.model = model;
        Background = new SolidColorBrush(TerminalScreenView.Background);
        BorderBrush = UiKit.B("Border");
        RenderTransform = slide;
        ClipToBounds = true;

        // Head: state dot, device name, commands, end and collapse.
        dot = UiKit.Dot(8, UiKit.B("Warning"));
        dot.Margin = new Thickness(0, 0, 8, 0);
        var title = UiKit.Text(TerminalPanelViewModel.Title, 13, "Text");
        title.FontWeight = FontWeights.SemiBold;
        device = UiKit.Text("", 12, "Muted");
        device.Margin = new Thickness(8, 0, 8, 0);
        // Refreshes the title text on later Head renders.
        refreshTitle = () => title.Text = TerminalPanelViewModel.Title;
        // The commands button toggles the menu through the model. OnWindowMouseDown ignores
        // presses on this button, otherwise the window handler would close the menu and the click
        // would then reopen it.
        commands = MenuButton(UiL10n.Text("terminal.commands"), 12, "Muted", model.ToggleMenu, null, 28, new Thickness(10, 0, 10, 0));
        // EndAsync is started and its task discarded, so the click handler returns at once.
        end = MenuButton(UiL10n.Text("terminal.end"), 12, "Danger", () => _ = model.EndAsync(), null, 28, new Thickness(10, 0, 10, 0));
        close = new Button
        {
            Content = UiKit.Icon(UiKit.CollapsePath, 18), Foreground = UiKit.B("Muted"), Background = Brushes.Transparent,
            Template = FlatTemplate(8), Cursor = Cursors.Hand, Focusable = false
        };
        Hover(close, "Hover", "Text", () => true);
        // Collapsing is left to the owner through the callback passed to the constructor.
        close.Click += (_, _) => collapse();
        head = new Border
        {
            BorderBrush = UiKit.B("Border"), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = UiKit.Columns([UiKit.Auto, UiKit.Auto, UiKit.Star, UiKit.Auto, UiKit.Auto, UiKit.Auto], dot, title, device, commands, end, close)
        };

        // Tabs with the add button after them.
        tabsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        add = new Button
        {
            Content = "+", Width = 26, Height = 26, FontSize = 15, Background = Brushes.Transparent, Template = FlatTemplate(7),
            Cursor = Cursors.Hand, Focusable = false
        };
        // The highlight only applies while add is enabled, so a disabled add button keeps its
        // subdued foreground on hover.
        Hover(add, "Hover", "Text", () => add.IsEnabled);
        add.Click += (_, _) => model.NewTerminal();
        tabsScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = tabsPanel, Focusable = false
        };
        tabsBand = new Border
        {
            Padding = new Thickness(8, 5, 8, 5), BorderBrush = UiKit.B("Border"), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = UiKit.Columns([UiKit.Star, UiKit.Auto], tabsScroller, add)
        };

        // The screen, with a hidden text box in front of it that takes the keyboard.
        screen = new TerminalScreenView(() => model.Screen);
        // The screen view created above reads model.Screen through its delegate on every use, so
        // it follows whichever screen model the view model exposes without being re-created.
        screenScroller = new ScrollViewer
        {
            Content = screen, Padding = new Thickness(10, 8, 10, 8), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false
        };
        // Any resize of the visible screen area is reported to the model; Viewport turns the new
        // size into columns and rows.
        screenScroller.SizeChanged += (_, _) => model.ViewportChanged();
        // Transparent 1x1 box in the top-left corner of the screen area that owns keyboard and IME
        // input. AcceptsTab is false, and OnInputKey marks Tab handled, so Tab never moves focus
        // away.
        input = new TextBox
        {
            Width = 1, Height = 1, Opacity = 0, BorderThickness = new Thickness(0), AcceptsReturn = false, AcceptsTab = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsTabStop = true
        };
        // The box itself shows nothing, so screen readers get the terminal title as its name.
        AutomationProperties.SetName(input, TerminalPanelViewModel.Title);
        input.PreviewKeyDown += OnInputKey;
        // Each change only schedules a flush; the posted flush takes all text gathered so far in
        // one piece.
        input.TextChanged += (_, _) => ScheduleFlush();
        // A composition that starts with visible text marks composing, which holds back both key
        // handling and flushing.
        TextCompositionManager.AddPreviewTextInputStartHandler(input, (_, e) => composing = e.TextComposition.CompositionText.Length > 0);
        // The commit ends the composition and schedules a flush of the committed text.
        TextCompositionManager.AddPreviewTextInputHandler(input, (_, _) => { composing = false; ScheduleFlush(); });
        var screenArea = new Grid();
        screenArea.Children.Add(screenScroller);
        screenArea.Children.Add(input);
        // A click returns focus to the hidden input, which also clears the selection. The
        // exception is when the screen view itself holds keyboard focus and has no mouse capture;
        // then focus stays on the screen view.
        screenArea.MouseLeftButtonUp += (_, _) => { if (screen.IsKeyboardFocused && !screen.IsMouseCaptured) return; FocusInput(); };
        // UpdateFocus turns this border's brush on and off to show focus.
        focusRing = new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Transparent, Child = screenArea };

        // The local address hint, and the status line with its retry and the screen size.
        hintOpen = MenuButton("", 12, "Accent", model.OpenLocalUrl, null, 26, new Thickness(8, 0, 8, 0), stretch: true);
        // RenderHint fills in the text of the open button beside this dismiss button.
        hintDismiss = MenuButton("×", 14, "Subtle", model.DismissLocalUrl, 26, 26);
        hint = new Border
        {
            Margin = new Thickness(10, 6, 10, 0), Padding = new Thickness(4, 2, 4, 2), CornerRadius = new CornerRadius(8),
            Background = UiKit.B("Raised"), BorderBrush = UiKit.B("BorderStrong"), BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed, Child = UiKit.Columns([UiKit.Star, UiKit.Auto], hintOpen, hintDismiss)
        };
        status = UiKit.Text("", 12, "Subtle");
        // The status text only acts on a click while the model says it opens plans; RenderState
        // gives it the accent colour and hand cursor in that case.
        status.MouseLeftButtonUp += (_, _) => { if (model.StatusOpensPlans) model.OpenPlans(); };
        retry = MenuButton("", 12, "Accent", model.Retry, null, 24, new Thickness(8, 0, 8, 0));
        size = UiKit.Text("", 11, "Subtle");
        size.FontFamily = UiKit.F("MonoFont");
        var foot = UiKit.Columns([UiKit.Star, UiKit.Auto, UiKit.Auto], status, retry, size);
        foot.Margin = new Thickness(12, 4, 12, 6);

        // Five rows: head, tabs, hint, the screen taking the remaining height, then the footer.
        // The head keeps the default row 0.
        layout = new Grid();
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            layout.RowDefinitions.Add(new RowDefinition { Height = height });
        Grid.SetRow(tabsBand, 1);
        Grid.SetRow(hint, 2);
        Grid.SetRow(focusRing, 3);
        Grid.SetRow(foot, 4);
        layout.Children.Add(head);
        layout.Children.Add(tabsBand);
        layout.Children.Add(hint);
        layout.Children.Add(focusRing);
        layout.Children.Add(foot);

        // The command menu floats over the screen, under the head.
        menu = new Border
        {
            Background = UiKit.B("Raised"), BorderBrush = UiKit.B("BorderStrong"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(4), VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right, Width = 320, Visibility = Visibility.Collapsed
        };
        // The menu spans every row and is added last, so it draws above the screen. SetMode's top
        // margin places it just below the head.
        Grid.SetRowSpan(menu, 5);
        layout.Children.Add(menu);
        Child = layout;

        // Both events feed UpdateFocus, because focus moving between the hidden input and the
        // screen view changes how the cursor is drawn, even when focus stays within the panel.
        IsKeyboardFocusWithinChanged += (_, _) => UpdateFocus();
        screen.IsKeyboardFocusWithinChanged += (_, _) => UpdateFocus();
        model.Changed += OnModelChanged;
        // Window.GetWindow only finds a window once the panel is in a window's tree, so the
        // outside-click handler is hooked on Loaded. Unloaded removes it and the Changed
        // subscription.
        Loaded += (_, _) => { if (Window.GetWindow(this) is { } window) window.PreviewMouseDown += OnWindowMouseDown; };
        Unloaded += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window) window.PreviewMouseDown -= OnWindowMouseDown;
            model.Changed -= OnModelChanged;
        };
        SetMode(Mode);
        // The first render runs synchronously with every flag set, so the first layout already
        // shows the model's full state.
        Render(TerminalPanelChange.State | TerminalPanelChange.Tabs | TerminalPanelChange.Menu | TerminalPanelChange.Screen | TerminalPanelChange.Head | TerminalPanelChange.Hint);
    }

    /// <summary>
    /// A button template with only a rounded border, its Background bound to the button's, and
    /// centred content. Without default chrome, the hover look comes only from Hover swapping the
    /// Background.
    /// </summary>
    private static ControlTemplate FlatTemplate(double radius)
    {
        var factory = new FrameworkElementFactory(typeof(Border), "Chrome");
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        factory.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = factory };
    }

    /// <summary>
    /// Hover stores the original brushes as a tuple in the control's Tag and restores them on
    /// leave, so the control's Tag must not be used for anything else. If enabled() is false on
    /// enter, nothing is stored and the next leave changes nothing.
    /// </summary>
    private static void Hover(Control control, string background, string foreground, Func<bool> enabled)
    {
        control.MouseEnter += (_, _) =>
        {
            if (!enabled()) return;
            // ??= keeps the first saved brushes if enter fires twice without a leave, so the hover
            // brushes never overwrite the originals.
            control.Tag ??= (control.Background, control.Foreground);
            control.Background = UiKit.B(background);
            control.Foreground = UiKit.B(foreground);
        };
        control.MouseLeave += (_, _) =>
        {
            if (control.Tag is not (Brush originBackground, Brush originForeground)) return;
            control.Background = originBackground;
            control.Foreground = originForeground;
            control.Tag = null;
        };
    }

    public void SetMode(string mode)
    {
        // Expanded gives a 36-high head, 96 of right padding and a left border line. Collapsed
        // gives a 44-high head and a drop shadow cast to the left with no border.
        Mode = mode;
        var expanded = mode == "expanded";
        head.Height = expanded ? 36 : 44;
        head.Background = UiKit.B(expanded ? "BgElevated" : "Surface");
        head.Padding = new Thickness(14, 0, expanded ? 96 : 6, 0);
        close.Width = expanded ? 30 : 36;
        close.Height = expanded ? 28 : 36;
        BorderThickness = new Thickness(expanded ? 1 : 0, 0, 0, 0);
        Effect = expanded ? null : new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 40,
            ShadowDepth = 18,
            Direction = 180,
            Opacity = 0.6,
            Color = Colors.Black
        };
        // The top margin equals the head height, 36 or 44, so the floating menu starts right under
        // the head.
        menu.Margin = new Thickness(8, expanded ? 36 : 44, 8, 0);
    }

    /// <summary>
    /// Show moves X from the width to 0 (slides in from the right); hide moves it from 0 to the
    /// width. An unmeasured panel uses 520. The task finishes on the animation's Completed or after
    /// the 320 ms timer, whichever comes first; TrySetResult makes the second a no-op. The duration
    /// is 0 when the system turns client-area animations off.
    /// </summary>
    public Task SlideAsync(bool show)
    {
        var width = ActualWidth > 0 ? ActualWidth : 520;
        var ms = SystemParameters.ClientAreaAnimation ? 240 : 0;
        var done = new TaskCompletionSource();
        var animation = new DoubleAnimation(show ? width : 0, show ? 0 : width, TimeSpan.FromMilliseconds(ms))
        {
            EasingFunction = new PromptLayer.BezierEase { EasingMode = EasingMode.EaseIn }
        };
        animation.Completed += (_, _) => done.TrySetResult();
        var fallback = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        fallback.Tick += (_, _) =>
        {
            fallback.Stop();
            done.TrySetResult();
        };
        fallback.Start();
        slide.BeginAnimation(TranslateTransform.XProperty, animation);
        return done.Task;
    }

    public TerminalSize Viewport()
    {
        // ViewportWidth and ViewportHeight are the area inside the scroll bars, but they are 0
        // before the scroll viewer lays out its content, so the outer size stands in. If both are
        // still 0, the size defaults to 80 by 24.
        var width = screenScroller.ViewportWidth > 0 ? screenScroller.ViewportWidth : screenScroller.ActualWidth;
        var height = screenScroller.ViewportHeight > 0 ? screenScroller.ViewportHeight : screenScroller.ActualHeight;
        if (width <= 0 || height <= 0) return new TerminalSize(80, 24);
        // Removes the scroller padding, 10+10 across and 8+8 down. A 820 by 432 viewport is passed
        // on as 800 by 416 together with the screen's cell width.
        return TerminalScreenRules.ViewportSize(width - 20, height - 16, screen.CellWidth, 16.875);
    }

    public void FocusInput()
    {
        // Clears any selection first, so the next typed key is not applied over a stale highlight.
        screen.ClearSelection();
        input.Focus();
        Keyboard.Focus(input);
    }

    /// <summary>
    /// Returns true only when Escape closed an open menu, and then refocuses the input. Otherwise
    /// it returns false so the caller can use Escape elsewhere.
    /// </summary>
    public bool HandleEscape()
    {
        if (!model.MenuOpen) return false;
        model.CloseMenu();
        FocusInput();
        return true;
    }

    private void UpdateFocus()
    {
        var within = IsKeyboardFocusWithin;
        focusRing.BorderBrush = within ? UiKit.B("BorderStrong") : Brushes.Transparent;
        // The cursor is drawn as focused only when focus is in the panel but not on the screen
        // view itself, that is, when the hidden input or another panel control has it. The screen
        // is repainted only when this state flips.
        var focused = within && !screen.IsKeyboardFocused;
        if (screen.FocusedCursor == focused) return;
        screen.FocusedCursor = focused;
        screen.InvalidateVisual();
    }

    private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Preview at window level sees every press anywhere in the window, including on
        // non-focusable controls, before they handle it.
        if (!model.MenuOpen || e.OriginalSource is not DependencyObject source) return;
        if (IsWithin(source, menu) || IsWithin(source, commands)) return;
        model.CloseMenu();
    }

    /// <summary>
    /// Walks up the visual parents, and falls back to logical parents for non-Visual nodes such as
    /// a Run inside a TextBlock, which have no visual parent.
    /// </summary>
    private static bool IsWithin(DependencyObject node, DependencyObject container)
    {
        for (var current = node; current != null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container)) return true;
        }

        return false;
    }

    private void OnInputKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // While an IME or dead key is processing, a composition is open or the model has no
        // client, nothing is sent. Tab is still swallowed so focus does not leave the terminal.
        if (key is Key.ImeProcessed or Key.DeadCharProcessed || composing || !model.HasClient)
        {
            if (key == Key.Tab) e.Handled = true;
            return;
        }
        var mods = Keyboard.Modifiers;
        var ctrl = mods.HasFlag(ModifierKeys.Control);
        var alt = mods.HasFlag(ModifierKeys.Alt);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var win = mods.HasFlag(ModifierKeys.Windows);
        // Ctrl+Shift+C or Win+Shift+C copies the screen selection; plain Ctrl+C falls through to
        // the model as a normal key.
        if ((ctrl || win) && shift && key == Key.C)
        {
            e.Handled = true;
            screen.CopySelection();
            return;
        }

        // Ctrl+V without Win pastes the clipboard text; this runs before the model sees the key.
        if (ctrl && !win && key == Key.V)
        {
            e.Handled = true;
            PasteFromClipboard();
            return;
        }

        // Other keys go to the model as DOM-style names with the modifier flags. A key the model
        // does not consume continues to the text box, and its character later reaches the model
        // through ScheduleFlush.
        if (model.KeyDown(new TerminalKeyEvent(DomKey(key, shift), ctrl, alt, win, shift)) ||
            key == Key.Tab)
            e.Handled = true;
    }

    private void ScheduleFlush()
    {
        // One flush is posted per burst at Input priority. When it runs, it skips if a composition
        // is open, because the commit schedules another flush, or if the box is empty.
        if (flushQueued) return;
        flushQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            flushQueued = false;
            if (composing || input.Text.Length == 0) return;
            var text = input.Text;
            // Clearing raises TextChanged and posts another flush. That flush finds the box empty
            // and returns, so no text is sent twice.
            input.Clear();
            model.TextInput(text);
        }, DispatcherPriority.Input);
    }

    private void PasteFromClipboard()
    {
        string text;
        try
        {
            // Clipboard calls can throw COMException, for example when the clipboard cannot be
            // opened; the paste is then dropped. Without text on the clipboard, an empty string is
            // passed on.
            text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (COMException)
        {
            return;
        }

        model.Paste(text);
    }

    /// <summary>
    /// Returns names in the style of the DOM KeyboardEvent.key values, such as "ArrowUp",
    /// "Backspace" and "Meta". F keys use the contiguous Key enum: F5 gives 5 - 1 + 1 = 5, so "F5".
    /// Space is " ".
    /// </summary>
    internal static string DomKey(Key key, bool shift)
    {
        switch (key)
        {
            case >= Key.F1 and <= Key.F24:
                return "F" + (key - Key.F1 + 1);
            case Key.LeftShift or Key.RightShift: return "Shift";
            case Key.LeftCtrl or Key.RightCtrl: return "Control";
            case Key.LeftAlt or Key.RightAlt: return "Alt";
            case Key.Tab: return "Tab";
            case Key.Enter: return "Enter";
            case Key.Back: return "Backspace";
            case Key.Escape: return "Escape";
            case Key.Up: return "ArrowUp";
            case Key.Down: return "ArrowDown";
            case Key.Left: return "ArrowLeft";
            case Key.Right: return "ArrowRight";
            case Key.Home: return "Home";
            case Key.End: return "End";
            case Key.PageUp: return "PageUp";
            case Key.PageDown: return "PageDown";
            case Key.Delete: return "Delete";
            case Key.Insert: return "Insert";
            case Key.Space: return " ";
            case Key.LWin or Key.RWin: return "Meta";
        }
        // A fresh state table, with only the shift entry set when shift is held. Ctrl and Alt are
        // left out, so Ctrl+A translates to "a" and the modifiers travel as separate flags in
        // TerminalKeyEvent.
        var state = new byte[256];
        if (shift) state[0x10] = 0x80;
        var sb = new StringBuilder(8);
        var len = ToUnicodeEx((uint)KeyInterop.VirtualKeyFromKey(key), 0, state, sb, sb.Capacity, 0x4, GetKeyboardLayout(0));
        // A positive count returns that many characters. A negative count (a dead key) returns
        // only the first buffered character. Zero, with nothing produced, gives "Unidentified".
        if (len > 0) return sb.ToString(0, len);
        if (len < 0 && sb.Length > 0) return sb.ToString(0, 1);
        return "Unidentified";
    }

    private void OnModelChanged(object? sender, TerminalPanelChange change)
    {
        // Flags merge until the posted render runs. For example, Tabs and then Screen before it
        // runs give one Render(Tabs | Screen).
        pending |= change;
        if (renderQueued) return;
        renderQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            renderQueued = false;
            var current = pending;
            // Pending is reset before Render, so Changed events raised during the render queue a
            // new render instead of being lost.
            pending = TerminalPanelChange.None;
            Render(current);
        }), DispatcherPriority.Render);
    }

    private void Render(TerminalPanelChange change)
    {
        // A Head render re-reads every localized head label and tooltip, the device name (no
        // tooltip when it is empty), and the model's mode, which is applied only when it is
        // non-null and differs.
        if (change.HasFlag(TerminalPanelChange.Head))
        {
            refreshTitle();
            commands.Content = UiL10n.Text("terminal.commands");
            commands.ToolTip = TerminalPanelViewModel.CommandsTooltip;
            end.Content = UiL10n.Text("terminal.end");
            close.ToolTip = UiL10n.Text("terminal.collapse_hint");
            AutomationProperties.SetName(close, UiL10n.Text("terminal.collapse"));
            AutomationProperties.SetName(add, UiL10n.Text("terminal.new"));
            device.Text = model.DeviceName;
            device.ToolTip = model.DeviceName.Length > 0 ? model.DeviceName : null;
            if (model.Mode is { } mode && mode != Mode) SetMode(mode);
        }

        // The hint is re-rendered on any of four flags, not only on Hint.
        if ((change & (TerminalPanelChange.State | TerminalPanelChange.Tabs | TerminalPanelChange.Head |
                       TerminalPanelChange.Hint)) != 0) RenderHint();
        if (change.HasFlag(TerminalPanelChange.State)) RenderState();
        if (change.HasFlag(TerminalPanelChange.Tabs)) RenderTabs();
        if (change.HasFlag(TerminalPanelChange.Menu)) RenderMenu();
        if (change.HasFlag(TerminalPanelChange.Screen))
        {
            // A different screen object gets a full refresh. ClearChanges afterwards means the
            // next partial refresh covers only changes made after this one.
            var full = !ReferenceEquals(shownModel, model.Screen);
            shownModel = model.Screen;
            screen.Refresh(full);
            model.Screen.ClearChanges();
            size.Text = model.Size;
        }
    }

    private void RenderHint()
    {
        var cur = model.LocalUrlPrompt;
        // A null prompt hides the hint band; any non-null prompt, even an empty one, shows it.
        hint.Visibility = cur == null ? Visibility.Collapsed : Visibility.Visible;
        if (cur == null) return;
        hintOpen.Content = cur;
        hintDismiss.ToolTip = TerminalPanelViewModel.LocalUrlDismissLabel;
        AutomationProperties.SetName(hintDismiss, TerminalPanelViewModel.LocalUrlDismissLabel);
    }

    private void RenderState()
    {
        // Tones other than "online" and "offline" fall back to Warning, the same brush the dot
        // starts with.
        dot.Fill = UiKit.B(model.DotTone switch
        {
            "online" => "Accent",
            "offline" => "Offline",
            _ => "Warning"
        });
        status.Text = model.Status;
        var opens = model.StatusOpensPlans;
        status.Foreground = UiKit.B(opens ? "Accent" : "Subtle");
        status.Cursor = opens ? Cursors.Hand : null;
        end.Visibility = model.EndVisible ? Visibility.Visible : Visibility.Collapsed;
        retry.Visibility = model.RetryVisible ? Visibility.Visible : Visibility.Collapsed;
        retry.Content = model.RetryLabel;
    }

    private void RenderTabs()
    {
        tabsBand.Visibility = model.TabsVisible ? Visibility.Visible : Visibility.Collapsed;
        // Guards the rename box's LostKeyboardFocus handler while the tab items are torn down and
        // rebuilt.
        rebuildingTabs = true;
        var wasFocused = renameBox?.IsKeyboardFocusWithin == true;
        try
        {
            // Each Border's child is detached before the list is cleared. The reused rename box
            // must have no parent before it can be placed in a new Border, because a WPF element
            // can have only one parent.
            foreach (var border in tabsPanel.Children.OfType<Border>()) border.Child = null;
            tabsPanel.Children.Clear();
            TextBox? created = null;
            var active = false;
            foreach (var tab in model.TabViews)
            {
                var item = new Border
                {
                    Height = 26,
                    MaxWidth = 168,
                    CornerRadius = new CornerRadius(7),
                    BorderThickness = new Thickness(1),
                    BorderBrush = tab.Active ? UiKit.B("BorderStrong") : Brushes.Transparent,
                    Background = tab.Active ? UiKit.B("Selected") : Brushes.Transparent,
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (tab.Renaming)
                {
                    active = true;
                    // A tab still renaming with the same id gets the existing box back, keeping
                    // its text and caret. A newly renaming tab gets a fresh field.
                    if (renameBox != null && renameId == tab.Id) item.Child = renameBox;
                    else created = RenameField(tab, item);
                }
                else TabContent(tab, item);
                tabsPanel.Children.Add(item);
            }

            // If no tab is renaming, the stale rename state is dropped, and FinishRenameField
            // becomes a no-op.
            if (!active)
            {
                renameBox = null;
                renameId = null;
                renameFinish = null;
            }

            var (enabled, tooltip) = model.AddButton;
            add.IsEnabled = enabled;
            add.ToolTip = tooltip;
            add.Foreground = UiKit.B(enabled ? "Muted" : "Subtle");
            // A new field is focused with all its text selected once the dispatcher reaches Input
            // priority, after it has joined the tree. A reused box that had focus before the
            // rebuild gets focus back.
            if (created != null)
                Dispatcher.BeginInvoke(() =>
                {
                    created.Focus();
                    created.SelectAll();
                }, DispatcherPriority.Input);
            else if (wasFocused && renameBox is { } box)
                Dispatcher.BeginInvoke(() => box.Focus(), DispatcherPriority.Input);
        }
        finally
        {
            rebuildingTabs = false;
        }
    }

    private void TabContent(TerminalTabView tab, Border item)
    {
        var label = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = UiKit.B(tab.Exited ? "Subtle" : tab.Active ? "Accent" : "Muted")
        };
        var title = new Run(tab.Label);
        // Exited tabs show a struck-through label in the subtle colour. The creator follows an en
        // space, in a smaller subtle run.
        if (tab.Exited) title.TextDecorations = TextDecorations.Strikethrough;
        label.Inlines.Add(title);
        if (tab.Creator.Length > 0)
        {
            label.Inlines.Add(new Run("\u2002") { FontSize = 12 });
            label.Inlines.Add(new Run(tab.Creator)
            {
                FontSize = 11,
                Foreground = UiKit.B("Subtle")
            });
        }

        var click = new Border
        {
            Child = label,
            Padding = new Thickness(9, 0, 4, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tab.Tooltip
        };
        // Screen readers hear the label and the creator joined by a full-width comma, or the label
        // alone.
        AutomationProperties.SetName(click, tab.Creator.Length > 0 ? tab.Label + "，" + tab.Creator : tab.Label);
        var id = tab.Id;
        click.MouseLeftButtonDown += (_, ev) =>
        {
            // A double-click starts a rename and is marked handled. Selection happens on button
            // up, so a single click selects the tab.
            if (ev.ClickCount == 2)
            {
                model.BeginRename(id);
                ev.Handled = true;
            }
        };
        click.MouseLeftButtonUp += (_, _) => model.SelectTab(id);
        var closeTab = new Button
        {
            Content = "×",
            Width = 20,
            Height = 20,
            FontSize = 13,
            Foreground = UiKit.B("Subtle"),
            Background = Brushes.Transparent,
            Template = FlatTemplate(5),
            Margin = new Thickness(0, 0, 3, 0),
            Cursor = Cursors.Hand,
            ToolTip = UiL10n.Text("terminal.end_this"),
            Focusable = false,
            Visibility = tab.Active ? Visibility.Visible : Visibility.Hidden,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(closeTab, UiL10n.Format("terminal.end_label", tab.Label));
        Hover(closeTab, "Hover", "Text", () => true);
        // CloseTabAsync is started without awaiting it.
        closeTab.Click += (_, _) => model.CloseTabAsync(id);
        item.Child = UiKit.Columns([UiKit.Star, UiKit.Auto], click, closeTab);
        // The active tab gets no hover handlers, so its selected look never changes under the
        // mouse.
        if (tab.Active) return;
        item.MouseEnter += (_, _) =>
        {
            item.Background = UiKit.B("Hover");
            if (!tab.Exited) label.Foreground = UiKit.B("Text");
            closeTab.Visibility = Visibility.Visible;
        };
        item.MouseLeave += (_, _) =>
        {
            item.Background = Brushes.Transparent;
            if (!tab.Exited) label.Foreground = UiKit.B("Muted");
            closeTab.Visibility = Visibility.Hidden;
        };
    }

    private TextBox RenameField(TerminalTabView tab, Border item)
    {
        // Tag carries the placeholder text, which RenameTemplate shows whenever the text is empty.
        // MaxLength limits a name to 40 characters.
        var field = new TextBox
        {
            Text = tab.RenameValue,
            Tag = tab.RenamePlaceholder,
            MaxLength = 40,
            Width = 130,
            Height = 22,
            FontSize = 12,
            Foreground = UiKit.B("Text"),
            CaretBrush = UiKit.B("Text"),
            SelectionBrush = UiKit.B("AccentBorder"),
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(3, 0, 3, 0),
            Background = new SolidColorBrush(TerminalScreenView.Background),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Template = RenameTemplate(),
            FocusVisualStyle = null
        };
        AutomationProperties.SetName(field, TerminalPanelViewModel.RenameLabel);
        var id = tab.Id;
        var finished = false;
        // Commits or cancels through the model. If the model refuses, the field is refocused and
        // the rename stays open; once the model accepts, finished makes later calls do nothing.
        void Editing(bool save)
        {
            if (finished) return;
            if (model.FinishRename(id, field.Text, save)) finished = true;
            else Dispatcher.BeginInvoke(new Func<bool>(field.Focus), DispatcherPriority.Input);
        }

        field.PreviewKeyDown += (_, ev) =>
        {
            // Enter saves and Escape cancels; both are marked handled so they go no further.
            ev.Handled = ev.Key is Key.Enter or Key.Escape;
            if (ev.Key == Key.Enter) Editing(true);
            else if (ev.Key == Key.Escape) Editing(false);
        };
        // Moving focus away saves, except while RenderTabs is rebuilding the strip and the box is
        // only being detached.
        field.LostKeyboardFocus += (_, _) => { if (!rebuildingTabs) Editing(true); };
        item.Child = field;
        // Stored so a rebuild can reuse this box and FinishRenameField can finish it from outside.
        renameBox = field;
        renameId = id;
        renameFinish = Editing;
        return field;
    }

    internal TextBox? RenameBox => renameBox;

    internal void FinishRenameField(bool save) => renameFinish?.Invoke(save);

    /// <summary>
    /// The placeholder TextBlock sits behind the content host in one grid cell. It is collapsed by
    /// default and shown by the trigger while Text is "". It ignores hit tests, so clicks reach the
    /// editing host.
    /// </summary>
    private static ControlTemplate RenameTemplate()
    {
        if (renameTemplate != null) return renameTemplate;
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        factory.SetValue(Border.BorderBrushProperty, UiKit.B("BorderStrong"));
        factory.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        var grid = new FrameworkElementFactory(typeof(Grid));
        var hint = new FrameworkElementFactory(typeof(TextBlock), "Hint");
        hint.SetBinding(TextBlock.TextProperty, new Binding("Tag")
        {
            RelativeSource = RelativeSource.TemplatedParent
        });
        hint.SetValue(TextBlock.ForegroundProperty, UiKit.Hex("#757575"));
        hint.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 6, 0));
        hint.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        hint.SetValue(UIElement.IsHitTestVisibleProperty, false);
        hint.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        // PART_ContentHost is the template part in which a WPF TextBox places its editable text.
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(hint);
        grid.AppendChild(host);
        factory.AppendChild(grid);
        var template = new ControlTemplate(typeof(TextBox)) { VisualTree = factory };
        var trigger = new Trigger { Property = TextBox.TextProperty, Value = "" };
        trigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Hint"));
        template.Triggers.Add(trigger);
        template.Seal();
        renameTemplate = template;
        return template;
    }

    private void RenderMenu()
    {
        // A closed menu also drops its content; an open menu is rebuilt from MenuSections on every
        // Menu render.
        if (!model.MenuOpen)
        {
            menu.Visibility = Visibility.Collapsed;
            menu.Child = null;
            return;
        }

        var stack = new StackPanel();
        var hint = UiKit.Text(TerminalPanelViewModel.MenuHint, 11, "Subtle");
        hint.Margin = new Thickness(8, 4, 8, 6);
        stack.Children.Add(hint);
        foreach (var section in model.MenuSections())
        {
            var title = UiKit.Text(section.Title, 11, "Muted");
            FrameworkElement root = title;
            // A section with a link gets a small button beside its title, with no hover highlight.
            if (section.Link is { } link)
                root = UiKit.Columns([UiKit.Star, UiKit.Auto], title,
                    MenuButton(link.Label, 11, "Muted", link.Run, null, 20, new Thickness(4, 0, 4, 0), hover: null));
            root.Margin = new Thickness(8, 8, 8, 4);
            stack.Children.Add(root);
            foreach (var row in section.Rows)
            {
                // Copied per row, so each click closure picks its own command and not the last one
                // in the loop.
                var command = row.Command;
                var click = MenuButton(command, 12, "Text", () => model.Pick(command), null, 28,
                    padding: new Thickness(8, 0, 8, 0), mono: true, stretch: true, hover: null);
                click.ToolTip = row.Title;
                var actions = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                foreach (var action in row.Actions)
                {
                    var button = MenuButton(action.Label, 12, "Subtle", action.Run, 24, 24,
                        hover: "Selected");
                    button.ToolTip = action.Title;
                    // Each action is named by its title and the command, so screen readers can
                    // tell the actions of different rows apart.
                    AutomationProperties.SetName(button, action.Title + " " + command);
                    actions.Children.Add(button);
                }

                var line = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Background = Brushes.Transparent,
                    Child = UiKit.Columns([UiKit.Star, UiKit.Auto], click, actions)
                };
                // The whole row lights up on hover, which is why the command button itself is
                // given no hover.
                line.MouseEnter += (_, _) => line.Background = UiKit.B("Hover");
                line.MouseLeave += (_, _) => line.Background = Brushes.Transparent;
                stack.Children.Add(line);
            }
        }

        menu.Child = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false
        };
        // At most 60% of the panel height, but never under 120: a 600-high panel gives 360, a
        // 150-high one gives 120.
        menu.MaxHeight = Math.Max(120, ActualHeight * 0.6);
        menu.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds a flat text button. Stretch left-aligns the text across the full width, mono uses the
    /// monospace font, and a null hover means no highlight. The text trims with an ellipsis, not
    /// wrapping.
    /// </summary>
    private static Button MenuButton(string label, double fontSize, string brush, Action click,
        double? width = null, double height = 24, Thickness? padding = null,
        bool mono = false, bool stretch = false, string? hover = "Hover")
    {
        var text = new TextBlock
        {
            Text = label,
            FontSize = fontSize,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = stretch ? HorizontalAlignment.Left : HorizontalAlignment.Center
        };
        if (mono) text.FontFamily = UiKit.F("MonoFont");
        var button = new Button
        {
            Content = text,
            Height = height,
            FontSize = fontSize,
            Foreground = UiKit.B(brush),
            Background = Brushes.Transparent,
            Padding = padding ?? new Thickness(0),
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            HorizontalContentAlignment = stretch
                ? HorizontalAlignment.Stretch
                : HorizontalAlignment.Center,
            Template = MenuTemplate(stretch)
        };
        if (width.HasValue) button.Width = width.Value;
        if (hover != null) Hover(button, hover, "Text", () => true);
        // Marking the click handled before running the action stops it bubbling to containers such
        // as the menu row.
        button.Click += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        return button;
    }

    /// <summary>
    /// Same flat shape as FlatTemplate, but with a radius of 5 and the button's Padding bound onto
    /// the border. A new template is built on each call.
    /// </summary>
    private static ControlTemplate MenuTemplate(bool stretch)
    {
        var factory = new FrameworkElementFactory(typeof(Border), "Chrome");
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        factory.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        factory.SetBinding(Border.PaddingProperty,
            new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
            stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = factory };
    }
}
