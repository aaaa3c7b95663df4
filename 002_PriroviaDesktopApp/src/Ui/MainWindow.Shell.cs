/*
 * Builds the shell's window chrome from the view model: a membership promo strip, two bottom cards
 * (attention notice and hosted-control session), the shell, language and device menus, keyboard
 * routing, the terminal panel, and the startup brand and robot. The bottom cards are rebuilt from
 * the model on each render; MeasureBottomCards and SetBottomInset store bottomInset, and
 * ApplyBottomInset pushes it into the toast position and the device list's scroll padding. Opening
 * a terminal goes through OpenTerminal into a lazily created panel view model that is handed this
 * window as its surface; ShowAsync picks expanded or overlay mode via ExpandForTerminal and
 * inserts the panel, and HideAsync slides it out and calls RestoreFromTerminal to undo the window
 * changes. The startup brand overlay swallows the first key or click until dismissed or timed out,
 * after which EnsureRobot may add the robot.
 */
namespace Prirovia.Desktop.App.Ui;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Linq;
using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;

public sealed partial class MainWindow : Window, IUiHost, ITerminalPanelSurface
{
    /// <summary>
    /// Lays out the headline and optional saving badge, then the boundary text, then the plans
    /// button, in a three-column grid; the returned fixed 40-high border is placed by the caller.
    /// </summary>
    Border BuildPromo(MembershipPromo promo)
    {
        var offer = UiKit.Text(promo.Headline, 13, "PromoGoldLight");
        var offerStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        offerStack.Children.Add(offer);
        // The badge appears only when Saving is non-null, so an empty string still produces an
        // empty pill.
        if (promo.Saving is not null)
        {
            // The text is created with the "Text" brush and forced to white just below; the cast
            // relies on Child being the text element assigned here.
            var badge = new Border { CornerRadius = new(9), Background = UiKit.Hex("#E5484D"), Margin = new(6, 0, 0, 0), Padding = new(6, 0, 6, 0), Child = UiKit.Text(promo.Saving, 11, "Text", 18d / 11) };
            ((TextBlock)badge.Child).Foreground = Brushes.White;
            offerStack.Children.Add(badge);
        }
        // A null or empty boundary yields empty text, but its star column still takes the spare
        // width, keeping the button at the right edge.
        var boundary = UiKit.Text(string.IsNullOrEmpty(promo.Boundary) ? "" : "· " + promo.Boundary, 12, "Subtle");
        boundary.Margin = new(8, 0, 8, 0);
        var action = UiKit.Button(promo.Action, "MiniButton", model.OpenPlans, height: 28, fontSize: 12, padding: new(10, 0, 10, 0));
        action.Foreground = UiKit.B("PromoGold");
        action.BorderBrush = UiKit.B("PromoGoldStrong");
        action.Background = Brushes.Transparent;
        // Hover swaps to the lighter pair and leave restores exactly the colors set above, so a
        // change to one pair must be mirrored in the other.
        action.MouseEnter += (_, _) => { action.Foreground = UiKit.B("PromoGoldLight"); action.BorderBrush = UiKit.B("PromoGold"); };
        action.MouseLeave += (_, _) => { action.Foreground = UiKit.B("PromoGold"); action.BorderBrush = UiKit.B("PromoGoldStrong"); };
        var grid = UiKit.Columns(
            new[] { UiKit.Auto, UiKit.Star, UiKit.Auto },
            offerStack, boundary, action);
        return new()
        {
            Height = 40,
            Margin = new(12, 10, 12, 0),
            Padding = new(12, 0, 5, 0),
            CornerRadius = new(12),
            Background = UiKit.Hex("#1C1710"),
            BorderBrush = UiKit.Hex("#5F4A22"),
            BorderThickness = new(1),
            Child = grid,
        };
    }

    /// <summary>
    /// Card Visibility must already be set before MeasureBottomCards or ApplyBottomInset run, since
    /// both read this.
    /// </summary>
    bool BottomCardsShown => attentionCard.Visibility == Visibility.Visible || hostedCard.Visibility == Visibility.Visible;

    /// <summary>Measure the cards' height at the device column's actual width, so wrapped text is measured as it is laid out.</summary>
    void MeasureBottomCards()
    {
        // With no card shown the inset is zero, so ScrollBottom falls back to 16.
        if (!BottomCardsShown) { bottomInset = 0; return; }
        // Before the first layout ActualWidth is 0, so the window Width is used, and if that is
        // unset (NaN) ContentWidth is used instead.
        var width = deviceColumn.ActualWidth > 0 ? deviceColumn.ActualWidth : Width;
        bottomCards.Measure(new Size(double.IsNaN(width) ? ContentWidth : width, double.PositiveInfinity));
        // The bottom margin is subtracted: a desired height of 60 with a bottom margin of 12 gives
        // an inset of 48; the result is clamped at 0.
        bottomInset = Math.Max(0, bottomCards.DesiredSize.Height - bottomCards.Margin.Bottom);
    }

    void SetBottomInset(double inset)
    {
        // Changes under half a unit are ignored, so a stored 48 and a new 47.8 reapply nothing.
        if (Math.Abs(inset - bottomInset) < 0.5) return;
        bottomInset = inset;
        ApplyBottomInset();
    }

    void ApplyBottomInset()
    {
        prompts.ToastBottom = ToastLift;
        if (pageScrollContent is not null) pageScrollContent.Padding = new(12, 4, 12, ScrollBottom);
        // While a card is shown the scroll bar is forced visible even if the content fits;
        // otherwise it appears only when needed.
        if (pageScroll is not null) pageScroll.VerticalScrollBarVisibility = BottomCardsShown
            ? ScrollBarVisibility.Visible : ScrollBarVisibility.Auto;
    }

    /// <summary>How far the device list may scroll: just enough that the lowest device can stop above the cards. 16 when nothing is shown.</summary>
    double ScrollBottom => bottomInset > 0 ? bottomInset + 24 : 16;

    /// <summary>
    /// Rebuilds the card from scratch on each call. Source "remote-after-restart" selects the
    /// neutral tint, "agent-reminders" selects the first icon, and any other source gets the second
    /// icon with warning colors.
    /// </summary>
    void RenderAttentionBar()
    {
        var bar = model.AttentionBar;
        // The child is cleared as well, so a collapsed card keeps no stale content.
        if (bar is null) { attentionCard.Visibility = Visibility.Collapsed; attentionCard.Child = null; return; }
        var tint = bar.Source == "remote-after-restart";
        var marker = UiKit.Icon(bar.Source == "agent-reminders"
            ? "M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9 M10.3 21a1.94 1.94 0 0 0 3.4 0"
            : "M19.5 12a7.5 7.5 0 1 1-2.2-5.3M19.5 4.5v4h-4", 20, tint ? "Muted" : "Warning", 1.7);
        marker.Margin = new(0, 0, 10, 0);
        marker.VerticalAlignment = VerticalAlignment.Center;
        var headline = UiKit.Para(bar.Title, 13, "Text", 1.35);
        headline.FontWeight = FontWeights.SemiBold;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 7, 0, 7) };
        text.Children.Add(headline);
        text.Children.Add(UiKit.Para(bar.Detail, 12, "Muted", 1.4));
        var full = UiKit.Button(bar.Action, "MiniButton", () => model.AttentionBarActionAsync(), height: 30, fontSize: 12, padding: new(12, 0, 12, 0));
        full.Background = Brushes.Transparent;
        full.Foreground = UiKit.B(tint ? "Text" : "Warning");
        full.BorderBrush = UiKit.B(tint ? "BorderStrong" : "Warning");
        // Disabled while the bar is busy.
        full.IsEnabled = !bar.Busy;
        full.VerticalAlignment = VerticalAlignment.Center;
        // Without a dismiss slot the button keeps a 4-unit right margin from the card edge; with
        // one, the slot supplies the spacing.
        full.Margin = new(10, 0, bar.Dismissible ? 0 : 4, 0);
        // The reserved slot follows the text's mode so a notice with nothing to dismiss leaves no empty space.
        UIElement trailing = new Border { Width = bar.Dismissible ? 30 : 0 };
        if (bar.Dismissible)
        {
            // Dismiss lives in the bottom card's trailing slot instead of an X in the corner; bottom-anchored overlays leave the shared caption row alone.
            if (!bar.Busy)
            {
                // While busy, no dismiss button is made, but the 30-wide spacer from above stays,
                // so the action button does not shift.
                var dismiss = UiKit.IconButton(UiKit.Icon("M7 7l10 10M17 7 7 17", 14, null, 1.6), UiL10n.Text("notice.dismiss"),
                    model.DismissAttentionBar, 28, "Raised", "Subtle");
                // Gives screen readers the same localized label that is passed to the button.
                AutomationProperties.SetName(dismiss, UiL10n.Text("notice.dismiss"));
                dismiss.Margin = new(2, 0, 0, 0);
                trailing = dismiss;
            }
        }
        attentionCard.Child = UiKit.Columns(new[] { UiKit.Auto, UiKit.Star, UiKit.Auto, UiKit.Auto }, marker, text, full, trailing);
        attentionCard.MinHeight = 52;
        // An 8-unit gap below the card is left only when the hosted-control card is also shown.
        attentionCard.Margin = new(0, 0, 0, model.HostedControl is null ? 0 : 8);
        attentionCard.Padding = new(12, 0, 4, 0);
        attentionCard.CornerRadius = new(14);
        // The tinted variant uses theme brushes; the warning variant uses the same fixed colors as
        // the promo strip.
        attentionCard.Background = tint ? UiKit.B("Raised") : UiKit.Hex("#1C1710");
        attentionCard.BorderBrush = tint ? UiKit.B("BorderStrong") : UiKit.Hex("#5F4A22");
        attentionCard.BorderThickness = new(1);
        attentionCard.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.6, Color = Colors.Black };
        attentionCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// With no session the card collapses and secondTimer stops. Otherwise the row is rebuilt and
    /// the timer is started only if it is not running, so repeated renders do not reset it.
    /// </summary>
    void RenderHostedControl()
    {
        var hosted = model.HostedControl;
        if (hosted is null)
        {
            hostedCard.Visibility = Visibility.Collapsed;
            secondTimer.Stop();
            return;
        }
        // The state label, button text and whether the button is enabled all come from
        // UiPresentation for this session.
        var (state, actionText, enabled) = UiPresentation.HostedControl(hosted);
        var host = UiKit.Text(hosted.DeviceName, 13, "Text");
        var stateText = UiKit.Text(state, 13, "Muted");
        stateText.Margin = new(6, 0, 0, 0);
        var titles = UiKit.Stack(Orientation.Horizontal, host, stateText);
        titles.VerticalAlignment = VerticalAlignment.Center;
        // A null duration shows as empty text.
        var duration = UiKit.Text(UiPresentation.HostedControlDuration(hosted.ConnectedAt, model.Services.Now) ?? "", 12, "Muted");
        // Tabular numerals give every digit the same width, so a changing duration does not shift
        // the layout.
        duration.Typography.NumeralAlignment = FontNumeralAlignment.Tabular;
        duration.Margin = new(8, 0, 8, 0);
        var stopButton = UiKit.Button(actionText, "MiniButton", () => model.DisconnectHostedControlAsync(), height: 30, fontSize: 12, padding: new(12, 0, 12, 0));
        stopButton.IsEnabled = enabled;
        stopButton.Background = Brushes.Transparent;
        // Danger colors apply only when enabled; a disabled button keeps its style's colors.
        if (enabled) { stopButton.Foreground = UiKit.B("Danger"); stopButton.BorderBrush = UiKit.B("DangerBorder"); }
        var icon = UiKit.Icon("M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4m-5-9 3 3 7-6", 20, "Accent", 1.7);
        icon.Margin = new(0, 0, 8, 0);
        hostedCard.Child = UiKit.Columns(new[] { UiKit.Auto, UiKit.Star, UiKit.Auto, UiKit.Auto }, icon, titles, duration, stopButton);
        hostedCard.Height = 52;
        hostedCard.Padding = new(12, 0, 8, 0);
        hostedCard.CornerRadius = new(14);
        hostedCard.Background = UiKit.B("Raised");
        hostedCard.BorderBrush = UiKit.B("BorderStrong");
        hostedCard.BorderThickness = new(1);
        hostedCard.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.6, Color = Colors.Black };
        hostedCard.Visibility = Visibility.Visible;
        if (!secondTimer.IsEnabled) secondTimer.Start();
    }

    /// <summary>
    /// A second press closes the open menu. The hover background stays while the menu is open and
    /// is reset by the close callback passed below.
    /// </summary>
    void OpenShellMenu()
    {
        if (prompts.MenuOpen) { prompts.CloseMenu(); return; }
        menuButton.Background = UiKit.B("Hover");
        // In expanded terminal mode the inset is 6; otherwise, for example, a ContentWidth of 420
        // gives 96.
        var inset = terminal?.Mode == "expanded" ? 6d : ContentWidth - 324;
        // The language entry is appended only where the picker is available.
        var items = DisplayLanguage.PickerAvailable
            ? (IEnumerable<MenuItemView>)[.. model.ShellMenu, MenuItemView.Line("language-separator"), new("display-language", UiL10n.Text("language.title"))]
            : [.. model.ShellMenu];
        // The menu is anchored at the bottom of the title bar. "display-language" opens a second
        // menu; any other key goes to the model, whose task is not awaited.
        prompts.ShowMenu([.. items], new(0, TitlebarHeight), key =>
        {
            if (key == "display-language") OpenLanguageMenu();
            else model.RunShellMenuAsync(key);
        }, inset, () => menuButton.Background = Brushes.Transparent);
    }

    /// <summary>
    /// Only the current selection gets a check mark; if Selection is "zh-Hans", only that entry is
    /// marked. IO and permission failures while saving become a toast; any other exception
    /// propagates.
    /// </summary>
    void OpenLanguageMenu()
    {
        static string Label(string key, string text) => DisplayLanguage.Selection == key ? "✓ " + text : text;
        prompts.ShowMenu(
        [
            new("system", Label("system", UiL10n.Text("language.system"))),
            new("en-US", Label("en-US", "English")),
            new("zh-Hans", Label("zh-Hans", "简体中文")),
            new("zh-TW", Label("zh-TW", "繁體中文（台灣）")),
            new("zh-HK", Label("zh-HK", "繁體中文（香港）")),
        ], new(0, 84), choice =>
        {
            try { DisplayLanguage.Save(model.Services.Settings, choice); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { Toast(UiL10n.Text("common.save_failed")); }
        }, inset: 12);
    }

    /// <summary>
    /// The "terminal" key opens the panel in this window; every other key is run by the model,
    /// unawaited.
    /// </summary>
    internal void OpenDeviceMenu(string deviceId, Point at) => prompts.ShowMenu(model.DeviceMenu(deviceId), at, key =>
    {
        if (key == "terminal") OpenTerminal(deviceId);
        else model.RunDeviceMenuAsync(deviceId, key);
    });

    /// <summary>
    /// Order matters: the startup brand takes any key, then dialog Escape, then a blocking dialog
    /// or menu, then terminal Escape, and only then the model's shortcuts.
    /// </summary>
    void OnKey(object sender, KeyEventArgs args)
    {
        // Any key while the brand shows just hides it; the event is not marked handled.
        if (brand is not null) { HideStartupBrand(); return; }
        // A dialog owns its keyboard first, so Escape closes it instead of leaving through the shell's Escape handling below.
        if (args.Key == Key.Escape && prompts.HandleEscape()) { args.Handled = true; return; }
        // While a dialog or menu is open, no shell shortcut runs, not even for keys other than
        // Escape.
        if (prompts.DialogOpen || prompts.MenuOpen) return;
        // An open terminal panel gets Escape before the shell does.
        if (args.Key == Key.Escape && terminal?.HandleEscape() == true) { args.Handled = true; return; }
        var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Only Escape, F5 and the comma key are forwarded; Ctrl is passed separately, so
        // Ctrl+comma reaches the model as (",", true).
        var name = args.Key switch { Key.Escape => "Escape", Key.F5 => "F5", Key.OemComma => ",", _ => null };
        if (name is not null && model.HandleKey(name, control))
        {
            // An Escape the model consumed stays unhandled while the terminal input has focus, so
            // the key keeps routing instead of stopping here.
            if (name != "Escape" || terminal?.InputFocused != true) args.Handled = true;
        }
    }

    /// <summary>
    /// Created once and cached. The account lambdas read their values each time they are called,
    /// and the port-mapping callback is passed only when mapping is available, otherwise null.
    /// </summary>
    TerminalPanelViewModel EnsureTerminalModel() => terminalModel ??= new TerminalPanelViewModel(
        model.Services.DataSessions, model.Services.Settings, this, this,
        () => model.Services.Account.LocalHost?.DeviceName, () => model.Account.PlanTier, null,
        null, () => model.Account.PurchaseOpen,
        model.PortMappingAvailable ? model.OpenPortMapping : null);

    public void OpenTerminal(string deviceId)
    {
        // The name comes from the device rows first, then the device service, and is an empty
        // string if neither knows the id.
        var name = model.DeviceRows.FirstOrDefault(row => row.DeviceId == deviceId)?.Name
            ?? model.Services.Devices.Devices.FirstOrDefault(device => device.DeviceId == deviceId)?.DisplayName ?? "";
        // The launcher is told before the panel model starts opening.
        model.Services.Launcher.OpenTerminal(deviceId);
        EnsureUiContext();
        // A failing terminal never breaks the shell: its errors are only traced.
        Observe(EnsureTerminalModel().OpenAsync(new(deviceId, name)));
    }

    public void CloseTerminal()
    {
        EnsureUiContext();
        // Does nothing if the panel model was never created.
        if (terminalModel is not null) Observe(terminalModel.CloseAsync());
    }

    // The view model suspends on the dispatcher, so the shell must run with a dispatcher synchronization context. Install it when the panel is opened rather than overwriting a context that is already present.
    void EnsureUiContext()
    {
        // Only installs a context when none is present, leaving an existing one in place.
        if (SynchronizationContext.Current is null) SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));
    }

    /// <summary>
    /// async void lets callers fire and forget. The awaited task's exception is caught and traced,
    /// except OutOfMemoryException, which is rethrown onto the synchronization context.
    /// </summary>
    static async void Observe(Task task)
    {
        try { await task; }
        catch (Exception error) when (error is not OutOfMemoryException) { Trace.WriteLine($"terminal panel: {error}"); }
    }

    /// <summary>
    /// A new panel is built on each call. Render and UpdateLayout run before the slide, so the
    /// panel is already laid out when it animates in.
    /// </summary>
    async Task<string> ITerminalPanelSurface.ShowAsync()
    {
        var mode = ExpandForTerminal();
        terminal = new(EnsureTerminalModel(), CloseTerminal);
        terminal.SetMode(mode);
        if (mode == "expanded")
        {
            Grid.SetColumn(terminal, 1);
            // Inserting at the scrim's index places the panel just beneath the scrim in z-order.
            root.Children.Insert(root.Children.IndexOf(terminalScrim), terminal);
        }
        else
        {
            // Overlay mode: the panel covers the device column, beneath the prompt layer so its dialogs and toasts stay above it.
            Grid.SetRow(terminal, 1);
            Grid.SetRowSpan(terminal, 2);
            deviceColumn.Children.Insert(deviceColumn.Children.IndexOf(prompts), terminal);
        }
        Render();
        UpdateLayout();
        await terminal.SlideAsync(true);
        return mode;
    }

    /// <summary>
    /// The field is copied before awaiting, so the panel removed is the one that slid out. Removal
    /// is tried on both parents because either may hold it, and removing from the one that doesn't
    /// is a no-op.
    /// </summary>
    async Task ITerminalPanelSurface.HideAsync()
    {
        var panel = terminal;
        if (panel is null) return;
        await panel.SlideAsync(false);
        root.Children.Remove(panel);
        deviceColumn.Children.Remove(panel);
        terminal = null;
        terminalScrim.Visibility = Visibility.Collapsed;
        RestoreFromTerminal();
        Render();
    }

    /// <summary>Work areas of the monitors, read when the terminal panel expands the window.</summary>
    internal Func<IReadOnlyList<(int X, int Y, int Width, int Height)>>? TerminalWorkAreas { get; set; }

    /// <summary>
    /// Falls back to 80 columns by 24 rows when no panel exists.
    /// </summary>
    TerminalSize ITerminalPanelSurface.Viewport() => terminal?.Viewport() ?? new(80, 24);

    void ITerminalPanelSurface.FocusInput() => terminal?.FocusInput();

    /// <summary>Widen the window and reserve the panel column, or keep the window as it is when the placement chooses overlay mode.</summary>
    string ExpandForTerminal()
    {
        // Repeated calls while open don't recompute anything; the mode is read back from whether a
        // restore record exists.
        if (terminalPanelOpen) return terminalRestore is null ? "overlay" : "expanded";
        FlushPlacement();
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : Height;
        // TerminalWorkAreas must be set before this runs, because the delegate is invoked
        // unconditionally.
        var plan = TerminalPanelPlacement.Expand(Left, Top, width, height, 0, 0, TerminalWorkAreas!(), MaxContentHeight);
        terminalPanelOpen = true;
        if (plan.Mode == "overlay")
        {
            terminalRestore = null;
            return plan.Mode;
        }
        terminalRestore = plan.Restore;
        MaxWidth = plan.MaxWidth;
        MaxHeight = plan.MaxHeight;
        // Left is written only when the plan moves the window.
        if (plan.X != Left) Left = plan.X;
        // The panel column gets 520 before the new width is applied.
        root.ColumnDefinitions[1].Width = new(520);
        Width = plan.Width;
        return plan.Mode;
    }

    /// <summary>Undo ExpandForTerminal: the width, the left edge when it was moved and the size limits return; the top is left alone.</summary>
    void RestoreFromTerminal()
    {
        // Does nothing when no panel is open. In overlay mode there is no restore record, so only
        // the column and the flag are reset.
        if (!terminalPanelOpen) return;
        var restore = terminalRestore;
        terminalRestore = null;
        root.ColumnDefinitions[1].Width = new(0);
        if (restore is not null)
        {
            Width = restore.Width;
            if (restore.Moved) Left = restore.X;
            // The size limits return to the content maximums, not to the values they had before
            // expanding.
            MaxWidth = MaxContentWidth;
            MaxHeight = MaxContentHeight;
        }
        terminalPanelOpen = false;
    }

    /// <summary>
    /// The overlay spans both columns and is inserted just below the caption buttons, so they stay
    /// above it. The timer starts on Loaded; a click, a key or the tick hides it, and a later tick
    /// finds the brand already gone and returns early.
    /// </summary>
    void ShowStartupBrand()
    {
        var icon = new Image { Source = UiKit.Asset("prirovia-icon-512.png"), Width = 96, Height = 96 };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var letters = new TextBlock
        {
            Text = "Codow远程控制",
            FontFamily = new(new Uri("pack://application:,,,/Prirovia Remote;component/Assets/"), "./#Prirovia Startup Pixel"),
            FontSize = 24,
            LineHeight = TitlebarHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = UiKit.B("Text"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 20, 0, 0),
        };
        var stack = UiKit.Stack(Orientation.Vertical, icon, letters);
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        var overlay = new Border { Background = UiKit.B("Page"), Child = stack, Padding = new(24) };
        Grid.SetColumnSpan(overlay, 2);
        root.Children.Insert(root.Children.IndexOf(captionButtons), overlay);
        brand = overlay;
        overlay.PreviewMouseDown += (_, _) => HideStartupBrand();
        var timer = new DispatcherTimer { Interval = UiPresentation.StartupBrandDuration };
        timer.Tick += (_, _) => { timer.Stop(); HideStartupBrand(); };
        Loaded += (_, _) => timer.Start();
    }

    internal void HideStartupBrand()
    {
        // Returns at once if the brand is already gone, so calling it twice is harmless.
        if (brand is null) return;
        root.Children.Remove(brand);
        brand = null;
        // The robot waits until the startup brand is gone.
        EnsureRobot();
    }

    /// <summary>Show the robot once the window is visible with no startup brand in front and the pair page shown; the desktop setting may turn it off.</summary>
    void EnsureRobot()
    {
        // Every condition must hold, and only one robot is ever created; the idle-motion setting
        // is read once, at creation.
        if (robot is not null || !IsVisible || brand is not null || !RobotPageVisible || !model.Services.Settings.ReadRobotEnabled()) return;
        robot = new(model.Services.Settings.ReadRobotIdleMotion());
        // Inserted at index 1, so the workspace's first child stays beneath it.
        workspace.Children.Insert(1, robot);
    }

    /// <summary>
    /// Does nothing while no robot exists.
    /// </summary>
    public void SetRobotIdleMotion(bool idleMotion) => robot?.SetIdleMotion(idleMotion);

    /// <summary>The robot belongs to the pair page only; every overlay would otherwise stack over it.</summary>
    bool RobotPageVisible => model.Page == ShellPage.Devices && !model.Welcome
        && model.HostedControl is null && model.AttentionBar is null && !terminalPanelOpen;
}
