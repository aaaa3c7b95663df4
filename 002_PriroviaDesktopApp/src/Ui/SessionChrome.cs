/*
 * Draws the session controls over the remote picture in one of two modes. In fullscreen, a
 * floating capsule bar sits at the top and fades and slides away after an idle interval, unless
 * the pointer is over it or the menu or a card is open. Outside fullscreen, the same actions sit
 * in `TitleActions`, a panel the host places in its title row. Both sets of buttons raise the same
 * public events, and `ReleaseInput` fires before the fullscreen toggle, before the menu opens from
 * a click, and before a chosen menu action is reported. The `fullscreen`, `ended`, `barHidden` and
 * `hovered` flags drive `UpdateActions`, `Reveal` and `HideBar`, and the menu rows are rebuilt
 * from `MenuState` and `MenuDisplays` each time the menu opens. Cards built by `Card` are shown
 * through `ShowDialog`, which keeps their cancel action, and each card carries a refresh action
 * that `RefreshLanguage` replays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Session;
using Duration=System.Windows.Duration;

namespace Prirovia.Desktop.App.Ui;

/// <summary>The translucent toolbar over the remote picture: a floating bar in fullscreen that
/// hides when idle, the session menu, toasts, the network-lag hint and modal cards. Outside
/// fullscreen the same actions live in the title row (<see cref="TitleActions"/>).</summary>
public sealed class SessionChrome : Window
{
    /// <summary>
    /// Raised before the fullscreen toggle, before the menu opens or closes from a click, and after
    /// a menu row is clicked but before `MenuChosen`, so handlers can release captured input before
    /// anything else reacts.
    /// </summary>
    public event Action? ReleaseInput;
    public event Action? SoundClicked;
    public event Action? FullscreenClicked;
    /// <summary>
    /// Carries the action of the clicked row; the menu is already collapsed when this fires.
    /// </summary>
    public event Action<SessionPresentation.MenuAction>? MenuChosen;

    /// <summary>Raised after the menu was opened from a click, once input has been released.</summary>
    public event Action? MenuOpened;

    // The displays the menu offers; null when none are supplied.
    public Func<IReadOnlyList<KernelDisplay>>? MenuDisplays { get; set; }

    // Read each time the menu rows are built.
    public Func<(bool Captured, bool? Selected, bool? Partial)>? MenuState { get; set; }
    public bool MenuOpen => menu.Visibility == Visibility.Visible;
    public bool DialogOpen => dialogLayer.Visibility == Visibility.Visible;
    /// <summary>
    /// False while the idle timer has hidden the bar, even though its Visibility stays Visible:
    /// `HideBar` only fades it out and turns off hit testing.
    /// </summary>
    public bool BarVisible => !barHidden && bar.Visibility == Visibility.Visible;

    /// <summary>The shown toast's text, or null when no toast is up.</summary>
    public string? ToastText => toast.Visibility == Visibility.Visible ? toastText.Text : null;

    /// <summary>The floating network-lag hint's text, or null when hidden.</summary>
    public string? LagHintText => lagHint.Visibility == Visibility.Visible ? lagHintText.Text : null;

    private readonly Grid root = new();
    private readonly Border bar = new();
    private readonly Border reveal = new();
    private readonly Button menuButton;
    private readonly Button soundButton;
    private readonly Button fullscreenButton;
    private readonly Border menu = new();
    private readonly StackPanel menuItems = new();
    private readonly Border toast = new();
    private readonly TextBlock toastText = new();
    private readonly Border lagHint = new();
    private readonly TextBlock lagHintText = new();
    private readonly TextBlock lagActionText = new();
    /// <summary>
    /// Assigned in the constructor once the caption text block is ready; the remedy button shown
    /// inside the lag hint.
    /// </summary>
    private Button lagAction = new();
    /// <summary>
    /// The remedy for the current lag hint; cleared whenever the hint is hidden, so a stale remedy
    /// cannot run later.
    /// </summary>
    private Action? lagActionRun;
    private readonly Button lagClose;
    private const string MenuPath = "M5 7h14M5 12h14M5 17h14";
    /// <summary>
    /// `SetFullscreen` swaps between this icon and the exit icon so the button shows what a press
    /// will do.
    /// </summary>
    internal const string EnterFullscreenPath = "M9 4H4v5m11-5h5v5M4 15v5h5m6 0h5v-5";
    internal const string ExitFullscreenPath = "M4 9h5V4m6 0v5h5M4 15h5v5m6 0v-5h5";
    private readonly Grid dialogLayer = new();
    private readonly Button titleMenu;
    private readonly Button titleSound;
    private readonly Button titleFullscreen;
    /// <summary>
    /// The constructor fills this panel through `TitleButton` in the order sound, fullscreen, menu,
    /// so the menu button ends up rightmost in the row.
    /// </summary>
    internal StackPanel TitleActions { get; } = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock soundCaption = new();
    private readonly Border soundDivider = new();
    /// <summary>
    /// One-shot timer: each `Reveal` restarts it, and when it fires the bar hides unless it is
    /// hovered or the menu or a card is open.
    /// </summary>
    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromMilliseconds(2800) };
    /// <summary>
    /// A toast stays up for 2 s after the last `ShowToast` call.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromMilliseconds(2000) };
    /// <summary>
    /// `soundOn` starts true and then follows the last `SetSound`; `ended` blocks `Reveal`, so the
    /// bar cannot come back after the session ends.
    /// </summary>
    private bool hovered, barHidden, soundOn = true, fullscreen, ended;
    /// <summary>
    /// The last presentation passed to `SetSound`, kept so `RefreshLanguage` can rebuild the sound
    /// labels in the new language.
    /// </summary>
    private SessionSoundPresentation? soundPresentation;
    /// <summary>
    /// The wrapped cancel of the open card; null when no card is shown.
    /// </summary>
    private Action? dialogCancel;

    /// <summary>
    /// Children are added to `root` in z-order: reveal strip, bar, menu, lag hint, toast and dialog
    /// layer, so an open card covers everything. `RefreshLanguage` must stay last because it needs
    /// `lagClose` and the title buttons assigned.
    /// </summary>
    public SessionChrome()
    {
        // `ShowActivated` false keeps this overlay window from taking activation when it is shown.
        Title = UiL10n.Text("remote.toolbar"); WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; FontFamily = SessionTokens.Font;
        UseLayoutRounding = true;
        Content = root;
        // An almost-transparent fill rather than none: with `AllowsTransparency`, pixels with zero
        // alpha let the mouse pass through the window, so the strip would never see `MouseEnter`.
        reveal.Background = SessionTokens.Freeze("#01000000"); reveal.Height = 15; reveal.VerticalAlignment = VerticalAlignment.Top;
        reveal.MouseEnter += (_, _) => { Reveal(); };
        root.Children.Add(reveal);

        // Goes through `ToggleMenu`, which releases input and raises `MenuOpened` after opening.
        menuButton = SessionTokens.Flat(Labelled(SessionTokens.Icon(SessionTokens.Ink, MenuPath), SessionPresentation.MenuLabel),
            SessionTokens.Selected, 18, new Thickness(8, 0, 8, 0), height: 34, () => ToggleMenu());
        menuButton.ToolTip = SessionPresentation.MenuLabel; AutomationProperties.SetName(menuButton, SessionPresentation.MenuLabel);
        // Starts empty; `SetSound`, reached through the closing `RefreshLanguage` call, fills in
        // its icon and label.
        soundButton = SessionTokens.Flat("", SessionTokens.Selected, 18, new Thickness(8, 0, 8, 0), height: 34, () => SoundClicked?.Invoke());
        fullscreenButton = SessionTokens.Flat(SessionTokens.Icon(SessionTokens.Ink, EnterFullscreenPath), SessionTokens.Selected, 18, new Thickness(8, 0, 8, 0),
            height: 34, () => { ReleaseInput?.Invoke(); FullscreenClicked?.Invoke(); });
        Button TitleButton(Action action)
        {
            // A WindowChrome caption takes clicks on any non-client pixel, so a Button in the
            // title row must be marked a caption button or the window drags instead of firing.
            var button = SessionTokens.Flat("", SessionTokens.Selected, 6, new Thickness(0), height: 34, action: action);
            // Every title button is a fixed 36 px wide and is appended to `TitleActions` as it is
            // created, so the call order below sets the order on screen.
            button.Width = 36; WindowChrome.SetIsHitTestVisibleInChrome(button, true); TitleActions.Children.Add(button);
            return button;
        }
        fullscreenButton.ToolTip = SessionPresentation.EnterFullscreen + " (Ctrl+Alt+Enter)"; AutomationProperties.SetName(fullscreenButton, SessionPresentation.EnterFullscreen);
        foreach (var button in new[] { menuButton, soundButton, fullscreenButton }) button.MinWidth = 36;
        titleSound = TitleButton(() => SoundClicked?.Invoke());
        titleFullscreen = TitleButton(() => { ReleaseInput?.Invoke(); FullscreenClicked?.Invoke(); });
        titleMenu = TitleButton(() => ToggleMenu());
        titleMenu.Content = SessionTokens.Icon(SessionTokens.Ink, MenuPath);
        titleFullscreen.Content = SessionTokens.Icon(SessionTokens.Ink, EnterFullscreenPath);
        // Hidden until `SetSound` receives a non-null caption; long captions are trimmed at 180
        // px.
        soundCaption.FontSize = 12; soundCaption.Foreground = SessionTokens.Muted; soundCaption.MaxWidth = 180;
        soundCaption.Margin = new Thickness(0, 0, 6, 0); soundCaption.TextTrimming = TextTrimming.CharacterEllipsis; soundCaption.VerticalAlignment = VerticalAlignment.Center;
        soundCaption.Visibility = Visibility.Collapsed;
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(menuButton);
        actions.Children.Add(Divider(new Thickness(5, 0, 5, 0)));
        actions.Children.Add(soundButton); actions.Children.Add(soundCaption);
        soundDivider.Width = 1; soundDivider.Height = 17; soundDivider.Background = SessionTokens.Border; soundDivider.Margin = new Thickness(5, 0, 5, 0);
        actions.Children.Add(soundDivider);
        actions.Children.Add(fullscreenButton);
        bar.Child = actions; bar.Padding = new Thickness(5); bar.CornerRadius = new CornerRadius(25);
        bar.Background = SessionTokens.Surface; bar.BorderBrush = SessionTokens.Border; bar.BorderThickness = new Thickness(1);
        bar.Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 5, Direction = 270, Opacity = .24, Color = Colors.Black };
        bar.HorizontalAlignment = HorizontalAlignment.Center; bar.VerticalAlignment = VerticalAlignment.Top;
        // `Animate` casts `RenderTransform` to `TranslateTransform`, so replacing this transform
        // elsewhere would make the next show or hide throw.
        bar.Margin = new Thickness(0, 12, 0, 0); bar.RenderTransform = new TranslateTransform();
        // While hovered, the idle tick leaves the bar alone; leaving calls `Reveal` again, so the
        // full 2.8 s countdown starts from the moment the pointer leaves.
        bar.MouseEnter += (_, _) => { hovered = true; Reveal(); };
        bar.MouseLeave += (_, _) => { hovered = false; Reveal(); };
        root.Children.Add(bar);

        menu.Width = 200; menu.Padding = new Thickness(7); menu.CornerRadius = new CornerRadius(15);
        menu.Background = SessionTokens.Surface; menu.BorderBrush = SessionTokens.Border; menu.BorderThickness = new Thickness(1);
        menu.Effect = new DropShadowEffect { BlurRadius = 38, ShadowDepth = 12, Direction = 270, Opacity = .24, Color = Colors.Black };
        // Left and top alignment make the menu's `Margin` act as a position in `root` coordinates,
        // which `PlaceMenu` sets.
        menu.Child = menuItems; menu.HorizontalAlignment = HorizontalAlignment.Left;
        menu.VerticalAlignment = VerticalAlignment.Top; menu.Visibility = Visibility.Collapsed;
        root.Children.Add(menu);

        lagHintText.FontSize = 13; lagHintText.LineHeight = 18.2; lagHintText.TextWrapping = TextWrapping.Wrap;
        lagHintText.Foreground = SessionTokens.Ink; 
        lagHintText.VerticalAlignment = VerticalAlignment.Center;
        lagHintText.FontFamily = SessionTokens.Font;
        var lagRow = new DockPanel();
        // The close button hides the hint through `SetLagHint(null)`, which also clears the remedy
        // and raises `LagHintClosed`.
        var closeHint = lagClose = SessionTokens.Flat(SessionTokens.Text("×", size: 16, brush: SessionTokens.Muted), SessionTokens.Selected,
            6, new Thickness(0), height: 24, action: () => SetLagHint(null));
        // Not focusable, so clicking the hint controls does not move keyboard focus.
        closeHint.Width = 24; closeHint.Focusable = false; closeHint.ToolTip = UiL10n.Text("remote.close_hint");
        System.Windows.Automation.AutomationProperties.SetName(closeHint, UiL10n.Text("remote.close_hint"));
        DockPanel.SetDock(closeHint, Dock.Right);
        closeHint.Margin = new Thickness(8, 0, 0, 0);
        lagRow.Children.Add(closeHint);
        lagActionText.FontSize = 13; lagActionText.FontFamily = SessionTokens.Font;
        lagActionText.Foreground = SessionTokens.Primary; lagActionText.FontWeight = FontWeights.SemiBold;
        // Copies the remedy before `SetLagHint(null)` clears `lagActionRun`, so the hint is gone
        // first and the remedy still runs.
        lagAction = SessionTokens.Flat(lagActionText, SessionTokens.Selected, 6, new Thickness(8, 0, 8, 0), height: 24,
            action: () => { var run = lagActionRun; SetLagHint(null); run?.Invoke(); });
        lagAction.Focusable = false; lagAction.Margin = new Thickness(8, 0, 0, 0);
        lagAction.Visibility = Visibility.Collapsed;
        // Both buttons dock right. Close was added first, so the remedy sits to its left, and the
        // text, added last, fills the remaining space as the DockPanel's last child.
        DockPanel.SetDock(lagAction, Dock.Right);
        lagRow.Children.Add(lagAction);
        lagRow.Children.Add(lagHintText);
        lagHint.Child = lagRow; StyleToast(lagHint);
        lagHint.Padding = new Thickness(14, 8, 8, 8); lagHint.MaxWidth = 360;
        lagHint.HorizontalAlignment = HorizontalAlignment.Right; lagHint.VerticalAlignment = VerticalAlignment.Bottom;
        lagHint.Margin = new Thickness(0, 0, 16, 16); lagHint.Visibility = Visibility.Collapsed;
        root.Children.Add(lagHint);

        toastText.FontSize = 13; toastText.Foreground = SessionTokens.Ink; toastText.TextTrimming = TextTrimming.CharacterEllipsis;
        toastText.FontFamily = SessionTokens.Font;
        toast.Child = toastText; StyleToast(toast);
        toast.Padding = new Thickness(14, 10, 14, 10); toast.HorizontalAlignment = HorizontalAlignment.Center;
        toast.VerticalAlignment = VerticalAlignment.Bottom; toast.Margin = new Thickness(16, 0, 16, 24);
        // Not hit-testable, so a toast never blocks clicks on what lies beneath it.
        toast.IsHitTestVisible = false; toast.Visibility = Visibility.Collapsed; root.Children.Add(toast);

        dialogLayer.Visibility = Visibility.Collapsed; root.Children.Add(dialogLayer);
        // Stops first so the tick fires once per `Reveal`; the same three conditions that keep the
        // bar up are checked at tick time, not when the timer started.
        idle.Tick += (_, _) => { idle.Stop(); if (!hovered && menu.Visibility != Visibility.Visible && dialogLayer.Visibility != Visibility.Visible) HideBar(); };
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };
        // A press anywhere outside the open menu closes it. The toolbar's menu button is excluded
        // so its own click toggles the menu instead of closing and then reopening it.
        root.PreviewMouseDown += (_, _) => { if (menu.Visibility == Visibility.Visible && !menu.IsMouseOver && !menuButton.IsMouseOver) CloseMenu(); };
        PreviewKeyDown += (_, e) =>
        {
            // Escape closes the menu first and returns focus to the menu button of the current
            // mode; only when no menu is open does Escape cancel the open card.
            if (e.Key == Key.Escape && MenuOpen) { e.Handled = true; CloseMenu(); (fullscreen ? menuButton : titleMenu).Focus(); }
            else if (e.Key == Key.Escape && dialogLayer.Visibility == Visibility.Visible) { e.Handled = true; dialogCancel?.Invoke(); }
        };
        SizeChanged += (_, _) => Layout();
        // Fills all labels and, through `SetFullscreen(false)`, starts in title-row mode with the
        // floating bar and reveal strip collapsed.
        RefreshLanguage();
    }

    /// <summary>
    /// Icon followed by a text label 7 px to its right; used for the toolbar's menu button.
    /// </summary>
    private static UIElement Labelled(UIElement icon, string text)
    {
        var label = SessionTokens.Text(text, 13, null); label.Margin = new Thickness(7, 0, 0, 0);
        var panel = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(icon); panel.Children.Add(label);
        return panel;
    }
    private static Border Divider(Thickness margin)
    {
        var divider = new Border();
        divider.Width = 1; divider.Height = 17; divider.Background = SessionTokens.Border; divider.Margin = margin;
        return divider;
    }

    /// <summary>
    /// Shared look of the toast and the lag hint, so both stay visually alike.
    /// </summary>
    private static void StyleToast(Border border)
    {
        border.CornerRadius = new CornerRadius(10);
        border.Background = SessionTokens.Raised; border.BorderBrush = SessionTokens.Border;
        border.BorderThickness = new Thickness(1);
        border.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 8, Direction = 270, Opacity = .4, Color = Colors.Black };
    }

    /// <summary>
    /// The reveal strip covers the middle 24% of the width: at 1000 px wide, margins are 380 px on
    /// each side, leaving a 240 px strip.
    /// </summary>
    private void Layout()
    {
        var width = ActualWidth;
        reveal.Margin = new Thickness(width * .38, 0, width * .38, 0);
        PlaceMenu();
    }

    /// <summary>
    /// Does nothing while the menu is collapsed, so callers may call it at any time. The width is
    /// 240 px for "en-US" and 200 px otherwise, capped at the window width minus 32 and floored at
    /// 0; for example, a 220 px window gives min(240, 188) = 188.
    /// </summary>
    private void PlaceMenu()
    {
        if (menu.Visibility != Visibility.Visible) return;
        // Wider in English, never wider than the window leaves room for.
        menu.Width = Math.Min(DisplayLanguage.Resolved == "en-US" ? 240 : 200, Math.Max(0, ActualWidth - 32));
        // The hamburger sits at the toolbar's right end; the panel aligns under it.
        Point point;
        if (!fullscreen)
        {
            // Chrome mode: the actions moved into the title row, so the menu aligns under
            // the hamburger button itself, measured in client coordinates.
            if (!titleMenu.IsLoaded || !root.IsLoaded) return;
            // The title button lives outside `root`, so its bottom-right corner goes through
            // screen coordinates to get into `root` space. The menu's right edge lines up with
            // that corner, and the clamp keeps the whole menu inside the window; Y is rounded up
            // to a whole pixel.
            var bottomRight = titleMenu.PointToScreen(new Point(titleMenu.ActualWidth, titleMenu.ActualHeight));
            point = root.PointFromScreen(bottomRight);
            menu.Margin = new Thickness(Math.Clamp(point.X - menu.Width, 0, ActualWidth - menu.Width), Math.Ceiling(point.Y), 0, 0);
            return;
        }
        // Forces a layout pass so the bar's width and position are current before they are
        // measured.
        bar.UpdateLayout();
        point = bar.TranslatePoint(new Point(0, 0), root);
        // Lines up the menu's right edge with the bar's right edge and places it 52 px below the
        // bar's top, which clears the 34 px buttons, the padding and the border.
        menu.Margin = new Thickness(point.X + bar.ActualWidth - menu.Width, point.Y + 52, 0, 0);
    }

    /// <summary>
    /// No-op after the session ends or outside fullscreen. Otherwise it brings a hidden bar back
    /// and always restarts the idle timer, so each call postpones hiding by another 2.8 s.
    /// </summary>
    public void Reveal()
    {
        if (ended || !fullscreen) return;
        if (barHidden) { barHidden = false; bar.IsHitTestVisible = true; Animate(1, 0); }
        idle.Stop(); idle.Start();
    }

    /// <summary>
    /// Repeated calls do nothing. The bar stays Visible but fades to 0 and slides up 12 px, with
    /// hit testing off so clicks reach what lies beneath it.
    /// </summary>
    private void HideBar()
    {
        if (barHidden) return;
        barHidden = true; bar.IsHitTestVisible = false; Animate(0, -12);
    }

    /// <summary>
    /// Each animation has only a target value, so it starts from the current value; a hide
    /// interrupted by a reveal turns around smoothly instead of jumping.
    /// </summary>
    private void Animate(double opacity, double y)
    {
        // A short fade and slide for the fullscreen bar; instant when client-area
        // animation is turned off.
        var duration = SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(180) : TimeSpan.Zero;
        bar.BeginAnimation(OpacityProperty, new DoubleAnimation(opacity, duration));
        ((TranslateTransform)bar.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(y, duration));
    }

    private void ToggleMenu() => ToggleMenuCore(true);
    /// <summary>
    /// `RefreshLanguage` passes false, so reopening the menu after a language change raises neither
    /// `ReleaseInput` nor `MenuOpened`. Rows are built before the menu becomes visible, and it must
    /// be visible before `PlaceMenu`, which ignores a collapsed menu.
    /// </summary>
    private void ToggleMenuCore(bool releaseInput)
    {
        if (releaseInput) ReleaseInput?.Invoke();
        if (MenuOpen) { CloseMenu(); return; }
        PopulateMenu();
        menu.Visibility = Visibility.Visible;
        PlaceMenu();
        Reveal();
        if (releaseInput) MenuOpened?.Invoke();
    }

    /// <summary>Rebuilds the rows of the open menu, e.g. when the offered displays change,
    /// without closing it.</summary>
    public void UpdateMenuDisplays()
    {
        // A closed menu is left alone; it is rebuilt anyway the next time it opens.
        if (!MenuOpen) return;
        PopulateMenu();
        PlaceMenu();
    }

    /// <summary>
    /// Rebuilds every row from scratch. Without `MenuState` the probe defaults to (false, true,
    /// null). A null entry becomes a 1 px separator, the End action is drawn in the danger brush,
    /// and an entry's `Value` text is docked right as a muted hint.
    /// </summary>
    private void PopulateMenu()
    {
        menuItems.Children.Clear();
        var probe = MenuState?.Invoke() ?? (false, true, null);
        foreach (var entry in SessionPresentation.Menu(probe.Captured, probe.Selected, probe.Partial, MenuDisplays?.Invoke()))
        {
            if (entry == null) { menuItems.Children.Add(new Border { Height = 1, Background = SessionTokens.Border, Margin = new Thickness(8, 5, 8, 5) }); continue; }
            var label = SessionTokens.Text(entry.Value.Label, 14, entry.Value.Action == SessionPresentation.MenuAction.End ? SessionTokens.Danger : SessionTokens.Ink);
            var row = new DockPanel();
            if (entry.Value.Value is { } keys)
            {
                var hint = SessionTokens.Text(keys, 14, SessionTokens.Muted);
                DockPanel.SetDock(hint, Dock.Right);
                row.Children.Add(hint);
            }
            row.Children.Add(label);
            var run = entry.Value.Action;
            var button = SessionTokens.Flat(row, SessionTokens.Selected, 9, new Thickness(13, 11, 13, 11), action: () =>
            {
                // The menu closes before input is released and the action is reported, so handlers
                // never see it still open.
                CloseMenu(); ReleaseInput?.Invoke(); MenuChosen?.Invoke(run);
            });
            // The automation name joins the label and the hint text, so screen readers announce
            // both.
            AutomationProperties.SetName(button, entry.Value.Value == null ? entry.Value.Label : entry.Value.Label + " " + entry.Value.Value);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            menuItems.Children.Add(button);
        }
    }

    /// <summary>
    /// Calling `Reveal` restarts the idle timer, so the bar stays up for the full interval after
    /// the menu closes.
    /// </summary>
    public void CloseMenu()
    {
        menu.Visibility = Visibility.Collapsed; Reveal();
    }

    /// <summary>
    /// Stores the presentation so `RefreshLanguage` can rebuild it later. The tooltip adds " · "
    /// and the caption only when the caption is non-empty, while the caption text block is shown
    /// for any non-null caption, even an empty one.
    /// </summary>
    public void SetSound(SessionSoundPresentation presentation)
    {
        soundPresentation = presentation;
        soundOn = presentation.Enabled;
        var brush = presentation.Enabled ? SessionTokens.Ink : SessionTokens.Muted;
        var label = SessionTokens.Text(UiL10n.Text("remote.audio_short"), size: 13, brush: brush);
        label.Margin = new Thickness(7, 0, 0, 0);
        soundButton.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { Icon(), label } };
        titleSound.Content = Icon();
        titleSound.ToolTip = presentation.Caption is { Length: > 0 } ? presentation.Label + " · " + presentation.Caption : presentation.Label;
        AutomationProperties.SetName(titleSound, presentation.Label);
        soundButton.ToolTip = presentation.Label; AutomationProperties.SetName(soundButton, presentation.Label);
        soundCaption.Text = presentation.Caption ?? ""; soundCaption.Visibility = presentation.Caption == null ? Visibility.Collapsed : Visibility.Visible;

        // Builds a new icon on each call because a WPF element can have only one parent, so the
        // toolbar and the title button each need their own instance.
        UIElement Icon() => presentation.Enabled
            ? SessionTokens.Icon(brush, "M4 9.5h3.5L12 5.5v13l-4.5-4H4z", "M15.5 9a4 4 0 0 1 0 6M18 6.5a7.5 7.5 0 0 1 0 11")
            : SessionTokens.Icon(brush, "M4 9.5h3.5L12 5.5v13l-4.5-4H4z", "m16 9.5 5 5m0-5-5 5");
    }

    public bool SoundOn => soundOn;

    /// <summary>Refreshes every label when the display language changes — the menu, the
    /// toolbar tooltips and automation names, and every open card — while the session state
    /// stays as it is.</summary>
    public void RefreshLanguage()
    {
        // If the stored sound presentation supplies `RefreshCopy`, its result gives the
        // new-language copy; otherwise the same presentation is applied again.
        Title = UiL10n.Text("remote.toolbar");
        // Keep the close (x) hint and its automation name in step with the display language.
        lagClose.ToolTip = UiL10n.Text("remote.close_hint");
        System.Windows.Automation.AutomationProperties.SetName(lagClose, UiL10n.Text("remote.close_hint"));
        menuButton.Content = Labelled(SessionTokens.Icon(SessionTokens.Ink, MenuPath), SessionPresentation.MenuLabel);
        menuButton.ToolTip = SessionPresentation.MenuLabel;
        AutomationProperties.SetName(menuButton, SessionPresentation.MenuLabel);
        titleMenu.ToolTip = SessionPresentation.MenuLabel;
        AutomationProperties.SetName(titleMenu, SessionPresentation.MenuLabel);
        titleFullscreen.ToolTip = SessionPresentation.EnterFullscreen + " (Ctrl+Alt+Enter)";
        AutomationProperties.SetName(titleFullscreen, SessionPresentation.EnterFullscreen);
        var presentation = soundPresentation ?? SessionPresentation.Sound(true, "off");
        SetSound(presentation.RefreshCopy?.Invoke() ?? presentation);
        // Reapplies the fullscreen labels; the mode does not change, so this does not close the
        // menu.
        SetFullscreen(fullscreen);
        if (MenuOpen)
        {
            // The menu rows are built in code, so a language change rebuilds them by
            // reopening the menu.
            CloseMenu();
            ToggleMenuCore(false);
        }
        // Open cards carry their own refresh action in Tag.
        var openCards = dialogLayer.Children.OfType<FrameworkElement>();
        foreach (var card in openCards)
            if (card.Tag is Action refresh) refresh();
    }

    /// <summary>
    /// A change of mode closes the menu because it is anchored to the other surface's menu button.
    /// `Reveal` runs after the flag is set, so entering fullscreen shows the bar even if it was
    /// hidden when fullscreen was last left, and restarts the idle timer.
    /// </summary>
    public void SetFullscreen(bool value)
    {
        if (fullscreen != value) CloseMenu();
        fullscreen = value;
        var label = value ? SessionPresentation.ExitFullscreen : SessionPresentation.EnterFullscreen;
        // The label names what pressing the button does; the shortcut toggles both ways.
        fullscreenButton.Content = SessionTokens.Icon(SessionTokens.Ink, value ? ExitFullscreenPath : EnterFullscreenPath);
        fullscreenButton.ToolTip = label + " (Ctrl+Alt+Enter)"; AutomationProperties.SetName(fullscreenButton, label);
        UpdateActions();
        Layout();
        Reveal();
    }

    /// <summary>
    /// Ending hides both surfaces, closes the menu and hides the lag hint, which raises
    /// `LagHintClosed`. Un-ending marks the bar hidden so `Reveal` replays the show animation and
    /// turns hit testing back on; outside fullscreen that waits until fullscreen is entered.
    /// </summary>
    public void SetEnded(bool value)
    {
        ended = value; UpdateActions();
        if (value) { CloseMenu(); SetLagHint(null); }
        else { barHidden = true; Reveal(); }
    }

    /// <summary>
    /// Fullscreen and not ended: only the floating bar and reveal strip. Not fullscreen and not
    /// ended: only the title row. Ended: neither. The idle timer stops whenever the bar is not
    /// offered, so it cannot fire later.
    /// </summary>
    private void UpdateActions()
    {
        // Fullscreen shows the floating capsule; otherwise the title row carries the
        // actions. The two surfaces are mutually exclusive by mode.
        TitleActions.Visibility = ended || fullscreen ? Visibility.Collapsed : Visibility.Visible;
        bar.Visibility = reveal.Visibility = fullscreen && !ended ? Visibility.Visible : Visibility.Collapsed;
        if (!fullscreen || ended) idle.Stop();
    }

    /// <summary>
    /// A new toast replaces the text of the current one, and restarting the timer gives it the full
    /// 2 s.
    /// </summary>
    public void ShowToast(string text)
    {
        toastTimer.Stop(); toastText.Text = text; toast.Visibility = Visibility.Visible; toastTimer.Start();
    }

    /// <summary>Shows or hides the floating network-lag hint; null hides it. The
    /// <c>action</c> overload adds a one-click remedy button.</summary>
    public void SetLagHint(string? text) => SetLagHint(text, null, null);

    /// <summary>
    /// Null text hides the hint and drops any remedy. The remedy button appears only when both text
    /// and an action label are given. `LagHintClosed` fires on every null call, even when the hint
    /// was already hidden.
    /// </summary>
    public void SetLagHint(string? text, string? action, Action? run)
    {
        lagActionRun = text == null ? null : run;
        lagActionText.Text = action ?? "";
        lagAction.Visibility = text != null && action != null ? Visibility.Visible : Visibility.Collapsed;
        if (action != null) System.Windows.Automation.AutomationProperties.SetName(lagAction, action);
        lagHintText.Text = text ?? ""; lagHint.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        if (text == null) LagHintClosed?.Invoke();
    }

    /// <summary>Raised whenever the lag hint is hidden (✕, the remedy, or the session ending).</summary>
    public event Action? LagHintClosed;

    /// <summary>
    /// Only one card is shown at a time: clearing the layer drops any earlier card without running
    /// its cancel. The stored cancel closes the card first and then runs the caller's cancel. The
    /// scrim is added before the card so it sits beneath it.
    /// </summary>
    public void ShowDialog(UIElement card, Action cancel, bool activate = true)
    {
        dialogCancel = () => { CloseDialog(); cancel(); };
        dialogLayer.Children.Clear();
        var scrim = new Border { Background = SessionTokens.Scrim };
        dialogLayer.Children.Add(scrim); dialogLayer.Children.Add(card);
        dialogLayer.Visibility = Visibility.Visible;
        if (SystemParameters.ClientAreaAnimation)
        {
            card.RenderTransformOrigin = new Point(.5, .5);
            // The card's `RenderTransform` is replaced with a scale that grows from 0.96 to 1 over
            // 160 ms with an ease-out while the card and scrim fade in.
            card.RenderTransform = new ScaleTransform(.96, .96);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            var animation = new DoubleAnimation(1, TimeSpan.FromMilliseconds(160)) { EasingFunction = easing };
            ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
        }
        // `Reveal` runs whether or not the window is activated; the idle tick then keeps the bar
        // up as long as the card stays open.
        if (activate) Activate(); Reveal();
    }

    /// <summary>Closes and releases the open card, and forgets its cancel action.</summary>
    public void CloseDialog()
    {
        // Calling `Reveal` restarts the idle countdown, so in fullscreen the bar hides 2.8 s after
        // the card closes.
        dialogLayer.Children.Clear(); dialogLayer.Visibility = Visibility.Collapsed; dialogCancel = null; Reveal();
    }

    /// <summary>Cancels the open card through its own cancel path (✕, Esc).</summary>
    public void CancelDialog() => dialogCancel?.Invoke();

    /// <summary>
    /// Builds a card but does not show it; pass it to `ShowDialog`. Its width is min(360, window
    /// width − 32), measured once when the card is built. The close button goes through
    /// `CancelDialog`, so it runs the cancel given to `ShowDialog`.
    /// </summary>
    public Border Card(string title, UIElement body, bool centered = false, Func<string>? titleCopy = null, Action? refreshBody = null)
    {
        var heading = SessionTokens.Text(title, size: 16, brush: SessionTokens.Ink, weight: FontWeights.SemiBold); heading.LineHeight = 22.4;
        var close = SessionTokens.Flat(SessionTokens.Text("×", size: 20, brush: SessionTokens.Muted), SessionTokens.Raised, 8, new Thickness(0), height: 28, action: () => CancelDialog());
        close.Width = 28; close.ToolTip = UiL10n.Text("common.close"); AutomationProperties.SetName(close, UiL10n.Text("common.close"));
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.Children.Add(heading); grid.Children.Add(close);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        // The 32 px side margins keep a centered title clear of the 28 px close button on the
        // right.
        if (centered) { heading.HorizontalAlignment = HorizontalAlignment.Center; heading.Margin = new Thickness(32, 0, 32, 0); }
        var content = new StackPanel();
        content.Children.Add(grid); content.Children.Add(body);
        var card = new Border { Width = Math.Min(360, Math.Max(0, ActualWidth - 32)), Padding = new Thickness(20), CornerRadius = new CornerRadius(14), Background = SessionTokens.Raised, BorderBrush = SessionTokens.Border, BorderThickness = new Thickness(1), Effect = new DropShadowEffect { BlurRadius = 48, ShadowDepth = 16, Direction = 270, Opacity = .5, Color = Colors.Black }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = content };
        // The refresh action `RefreshLanguage` finds in `Tag`: the title comes from `titleCopy`
        // when given, otherwise the original text is kept, and `refreshBody` updates the body.
        card.Tag = (Action)(() =>
        {
            heading.Text = titleCopy?.Invoke() ?? title;
            close.ToolTip = UiL10n.Text("common.close"); AutomationProperties.SetName(close, UiL10n.Text("common.close"));
            refreshBody?.Invoke();
        });
        return card;
    }

    /// <summary>
    /// When `centered` is true, the buttons share one row of equal columns with 4 px inner margins,
    /// giving 8 px gaps and flush outer edges. For example, three buttons get (0,0,4,0), (4,0,4,0)
    /// and (4,0,0,0). Otherwise they are right-aligned, and each button after the first gets an 8
    /// px left margin.
    /// </summary>
    public static StackPanel Footer(bool centered, params Button[] buttons)
    {
        if (centered)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = buttons.Length };
            for (var index = 0; index < buttons.Length; index++)
            {
                buttons[index].Margin = new Thickness(index == 0 ? 0 : 4, 0, index == buttons.Length - 1 ? 0 : 4, 0);
                grid.Children.Add(buttons[index]);
            }
            return new StackPanel { Margin = new Thickness(0, 20, 0, 0), Children = { grid } };
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = centered ? HorizontalAlignment.Stretch : HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        for (var index = 0; index < buttons.Length; index++)
        {
            if (index > 0) buttons[index].Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(buttons[index]);
        }
        return panel;
    }
}
