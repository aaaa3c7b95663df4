/*
 * Runs the main window's shell: it restores and saves its own size and position, adjusts the
 * native frame, draws its own minimize and close buttons, and rebuilds the page pane from the
 * shell view model whenever the model or the language changes. Model and language events are
 * queued onto the dispatcher, and each queued call runs Render, which saves the departing page's
 * scroll offset, swaps in the page built for the current model state, and then reconciles the
 * update prompt. Placement writes are debounced through one shared timer and forced out when the
 * window hides. The connection records child page is built from its view model, and more records
 * load when its scroller reaches the bottom.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO;
using Prirovia.Desktop.Host.Power;
using System.Linq;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Terminal;

namespace Prirovia.Desktop.App.Ui;

// The whole interface lives in THIS window: devices / settings / login /
// subpages are page transitions INSIDE it, never another window.
public sealed partial class MainWindow : Window, IUiHost, ITerminalPanelSurface
{
    /// <summary>
    /// Default, smallest and largest content sizes, in WPF device-independent pixels.
    /// </summary>
    public const double ContentWidth = 420;
    public const double ContentHeight = 640;
    public const double MinContentWidth = 380;
    public const double MinContentHeight = 520;
    public const double MaxContentWidth = 560;
    public const double MaxContentHeight = 900;
    public const double TitlebarHeight = 36;
    // CaptionInset is the width of the self-drawn caption group (minimize and
    // close at 46px each); CaptionGap keeps the menu button clear of it.
    public const double CaptionInset = 92;
    /// <summary>
    /// Render adds this to CaptionInset, so the menu button keeps 96 px clear of the right edge
    /// unless the terminal is expanded.
    /// </summary>
    public const double CaptionGap = 4;
    public const double TerminalWidth = 520;

    private readonly MainShellViewModel model;
    private readonly PromptLayer prompts;
    private readonly Grid titlebar;
    private readonly Button menuButton;
    private readonly Grid deviceColumn;
    private readonly Border promoHost;
    private readonly Grid workspace;
    private readonly ContentControl pageHost;
    private readonly Border hostedCard;
    private readonly StackPanel bottomCards;
    private readonly Border attentionCard;
    private readonly TextBlock productName;
    private readonly StackPanel captionButtons;
    private readonly Grid root;
    private readonly DispatcherTimer secondTimer;
    private readonly DispatcherTimer presenceTimer;
    private double bottomInset;
    private Border pageScrollContent;
    private ScrollViewer pageScroll;
    /// <summary>
    /// Vertical scroll offsets keyed by Render's page key. Render overwrites a key's entry each
    /// time that page is left, and does not remove entries.
    /// </summary>
    private readonly Dictionary<string, double> scrollOffsets = new();
    private readonly Border terminalScrim;
    private TerminalPanelView terminal;
    private PlansWindow plans;
    private DesktopRobotView robot;
    private FrameworkElement brand;
    /// <summary>
    /// Key of the page now shown. It is null before the first Render, so that call records no
    /// departing offset.
    /// </summary>
    private string pageKey;
    /// <summary>
    /// Created lazily by SchedulePlacement. Its IsEnabled state doubles as the flag that a
    /// placement write is pending, which FlushPlacement checks.
    /// </summary>
    private DispatcherTimer placementWriter;
    private static System.Windows.Controls.ControlTemplate rowTemplate;
    private WakeReport wakeReport;
    private long? wakeReadAt;
    private bool wakeLoading;
    private bool wakeExpanded;
    private Border childHead;
    private static System.Windows.Controls.ControlTemplate chipTemplate;
    private const string ReferralCheckPath = "M6 12.5l4 4 8-9";
    private const string FootBrush = "#6D6D6D";
    private DispatcherTimer loginTimer;
    private Action loginTick;
    private static System.Windows.Controls.ControlTemplate plainTemplate;

    // Presence heartbeat only while this window is visible and not minimized.
    private void PresenceTick(bool activated)
    {
        // A hidden or minimized window sends no heartbeat at all, even when activated is true.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }
        model.PresenceTick(DateTimeOffset.UtcNow, activated);
    }

    public MainShellViewModel Model => model;

    internal PromptLayer Prompts => prompts;
    internal FrameworkElement AttentionCard => attentionCard;
    internal FrameworkElement HostedCard => hostedCard;
    /// <summary>
    /// Reads 0 until a page has set its scroll content, including right after Render clears that
    /// content.
    /// </summary>
    internal double PageBottomPadding => pageScrollContent?.Padding.Bottom ?? 0;
    /// <summary>
    /// The lift is 24 px above any bottom inset. With bottomInset 40 it is 64, and with no inset it
    /// is 24.
    /// </summary>
    internal double ToastLift => bottomInset > 0 ? bottomInset + 24 : 24;
    public PlansWindow Plans => plans;
    public DesktopRobotView Robot => robot;
    public TerminalPanelView Terminal => terminal;
    public TerminalPanelViewModel TerminalModel => terminalModel;

    private TerminalPanelViewModel terminalModel;
    private TerminalPanelRestore terminalRestore;
    private bool terminalPanelOpen;

    private void RestorePlacement()
    {
        // Resolve combines the saved state, the current monitor work areas and the main-window
        // profile into a size and an optional position.
        var (width, height, left, top) = WindowPlacement.Resolve(
            model.Services.Settings.ReadWindowState(), Monitors.WorkAreas(), WindowPlacement.Main);
        Width = width;
        Height = height;
        // A position is applied only when both coordinates came back; otherwise only the size is
        // restored.
        if (left is { } x && top is { } y)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = x;
            Top = y;
        }

        // These handlers are attached after the restored size and position are set. Together with
        // the IsLoaded check in SchedulePlacement, this keeps the restore itself from scheduling a
        // write.
        LocationChanged += (_, _) => SchedulePlacement();
        // A resize closes any open menu, and so does deactivation.
        SizeChanged += (_, _) => { SchedulePlacement(); prompts.CloseMenu(); };
        Deactivated += (_, _) => prompts.CloseMenu();
        IsVisibleChanged += (_, _) =>
        {
            // Hiding forces out a pending write at once, so a move made just before closing is not
            // lost to the 500 ms delay.
            if (!IsVisible)
            {
                FlushPlacement();
            }
        };
    }

    // Debounced write of the window's own placement.
    private void SchedulePlacement()
    {
        // Only a loaded window in the Normal state is recorded. Maximized and minimized bounds,
        // and bounds while the terminal panel is open, are not saved.
        if (!IsLoaded || WindowState != WindowState.Normal || terminalPanelOpen)
        {
            return;
        }
        placementWriter ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        // Removing before adding keeps exactly one Tick handler, however often this runs.
        placementWriter.Tick -= OnPlacementTick;
        placementWriter.Tick += OnPlacementTick;
        // Stop and Start restart the interval. A drag that fires LocationChanged many times writes
        // once, 500 ms after the last move.
        placementWriter.Stop();
        placementWriter.Start();
    }

    private void OnPlacementTick(object sender, EventArgs e) => FlushPlacement();

    private void FlushPlacement()
    {
        // With no write pending there is nothing to save, so a flush triggered by hiding is a
        // no-op unless a change was scheduled.
        if (placementWriter == null || !placementWriter.IsEnabled)
        {
            return;
        }
        // Stopping first clears the pending flag, so a second flush right after this one writes
        // nothing.
        placementWriter.Stop();
        try
        {
            // Bounds are rounded to whole pixels, so a Left of 100.6 is stored as 101.
            model.Services.Settings.WriteWindowState(new WindowBounds(
                (int)Math.Round(Left),
                (int)Math.Round(Top),
                (int)Math.Round(ActualWidth),
                (int)Math.Round(ActualHeight)));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // A failed save costs only the restore; never surface it.
        }
    }

    // Native frame treatment: no maximize box, dark caption and rounded
    // corners. On Windows 10 the corner attribute doesn't exist, so that call
    // no-ops.
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Settings row that opens the connection records child page.
    /// </summary>
    private static Button RecordsRow(SettingsViewModel settings) =>
        NavRow(ConnectionRecordsViewModel.Title, null,
            () => settings.OpenChild(SettingsChild.ConnectionRecords));

    // The connection records child page: header, optional scope filter, a
    // failure row with retry, then the grouped rows, paging state and footer.
    private void BuildConnectionRecords(
        StackPanel body, SettingsViewModel settings, ConnectionRecordsViewModel page)
    {
        // Below the header the order is fixed: optional filter, load failure row, then exactly one
        // of spinner, empty card or grouped rows.
        ChildHeader(ConnectionRecordsViewModel.Title, settings);
        if (page.FilterVisible)
        {
            body.Children.Add(RecordsFilter(page));
        }
        if (page.Failed)
        {
            var failed = UiKit.Columns([UiKit.Star, UiKit.Auto],
                UiKit.Text(ConnectionRecordsViewModel.FailedText, 12, "Danger"),
                UiKit.Button(ConnectionRecordsViewModel.RetryLabel, "MiniTextButton",
                    () => page.LoadAsync(), 26, 12));
            failed.Margin = new Thickness(4, 0, 4, 8);
            body.Children.Add(failed);
        }
        // The full spinner appears only on a first load. A reload that already has records keeps
        // showing them.
        if (page.Loading && page.Records.Count == 0)
        {
            var spinner = Spinner(22);
            spinner.HorizontalAlignment = HorizontalAlignment.Center;
            spinner.Margin = new Thickness(0, 28, 0, 0);
            body.Children.Add(spinner);
        }
        else if (page.Empty)
        {
            var empty = UiKit.Text(ConnectionRecordsViewModel.EmptyText,
                14, "Muted");
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Margin = new Thickness(12, 36, 12, 36);
            body.Children.Add(List(empty));
        }
        else
        {
            // Each group adds a section label followed by its own card of rows.
            foreach (var group in page.Groups)
            {
                var section = UiKit.Text(group.Label, 12, "Subtle");
                section.Margin = new Thickness(6, 8, 6, 8);
                body.Children.Add(section);
                body.Children.Add(List(group.Rows
                    .Select(row => (UIElement)RecordRow(row, page)).ToArray()));
            }
            // A running load-more shows the spinner, which takes precedence over a failed
            // load-more row.
            if (page.LoadingMore)
            {
                var more = Spinner(18);
                more.HorizontalAlignment = HorizontalAlignment.Center;
                more.Margin = new Thickness(0, 4, 0, 12);
                body.Children.Add(more);
            }
            else if (page.MoreFailed)
            {
                var failed = UiKit.Columns([UiKit.Star, UiKit.Auto],
                    UiKit.Text(ConnectionRecordsViewModel.FailedText, 12, "Danger"),
                    UiKit.Button(ConnectionRecordsViewModel.RetryLabel, "MiniTextButton",
                        () => page.LoadMoreAsync(true), 26, 12));
                failed.Margin = new Thickness(4, 0, 4, 8);
                body.Children.Add(failed);
            }
            // The footer line is added only when the view model supplies one.
            if (page.Footer is { } footer)
            {
                var counts = UiKit.Text(footer, 12, "Subtle");
                counts.HorizontalAlignment = HorizontalAlignment.Center;
                counts.Margin = new Thickness(6, 4, 6, 0);
                body.Children.Add(counts);
            }
        }
    }

    // Loads the next page when the scroller reaches its bottom, and once after
    // the first layout pass.
    private void PageRecordsOnScroll(
        ScrollViewer scroll, ConnectionRecordsViewModel page)
    {
        // Only a downward scroll that ends within 1 px of the bottom triggers a load, which
        // absorbs fractional offsets. With ScrollableHeight 800, an offset of 799.4 loads and 798
        // does not.
        void Check(object _s, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange > 0 && scroll.VerticalOffset
                    >= scroll.ScrollableHeight - 1)
            {
                page.LoadMoreAsync();
            }
        }
        // The handler is not detached here. Each rebuilt page brings a new scroller that gets its
        // own handler.
        scroll.ScrollChanged += Check;
        // This runs once after layout at Loaded priority. A list shorter than the viewport cannot
        // scroll, so no ScrollChanged event would otherwise ask for the next page.
        Dispatcher.BeginInvoke(new Action(() => page.LoadMoreAsync()),
            DispatcherPriority.Loaded);
    }

    // The scope filter: "all" and "this computer" segments in one card.
    private static Border RecordsFilter(ConnectionRecordsViewModel page)
    {
        // The third argument marks the chip matching the current scope, so exactly one chip is
        // marked. The fourth is the scope each chip stands for.
        var scopes = new StackPanel { Orientation = Orientation.Horizontal };
        scopes.Children.Add(RecordsScopeChip(page,
            ConnectionRecordsViewModel.AllLabel, !page.ThisComputerOnly, false));
        scopes.Children.Add(RecordsScopeChip(page,
            ConnectionRecordsViewModel.ThisLabel, page.ThisComputerOnly, true));
        var card = UiKit.Card(scopes, 12, "Surface", "BorderStrong", new Thickness(3));
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.Margin = new Thickness(0, 0, 0, 4);
        return card;
    }

    // Record icons: rejected = shield, preview = globe, terminal = prompt,
    // power/sleep/wake = power, everything else = desktop.
    private const string RecordShieldPath =
        "M12 3l7 3v5.5c0 4.3-3 7.7-7 9-4-1.3-7-4.7-7-9V6z";
    private const string RecordGlobePath =
        "M21 12a9 9 0 1 1-18 0a9 9 0 1 1 18 0z " +
        "M3 12h18 M12 3c2.5 2.6 3.7 5.6 3.7 9s-1.2 6.4-3.7 9" +
        "c-2.5-2.6-3.7-5.6-3.7-9S9.5 5.6 12 3z";
    private const string RecordTerminalPath = "M5 8l4 4-4 4 M12 17h7";
    private const string RecordPowerPath = "M12 3v8 M7.2 6.2a7.5 7.5 0 1 0 9.6 0";

    /// <summary>
    /// Rejection is checked before kind, so a rejected row always gets the shield icon whatever its
    /// kind.
    /// </summary>
    private static string RecordIcon(ConnectionRecordRow row)
    {
        if (row.Rejected)
        {
            return RecordShieldPath;
        }
        // An unknown or null kind falls through to the desktop icon.
        return row.Kind switch
        {
            "preview" => RecordGlobePath,
            "terminal" => RecordTerminalPath,
            "power" or "sleep" or "wake" => RecordPowerPath,
            _ => "M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4"
        };
    }

    // One record row: icon · title/subtitle · right-aligned time/detail.
    private static Button RecordRow(
        ConnectionRecordRow row, ConnectionRecordsViewModel page)
    {
        // Rejected rows turn both the icon and the subtitle to the Danger color.
        var icon = UiKit.IconTile(RecordIcon(row), 36,
            row.Rejected ? "Danger" : "Accent");
        var titles = UiKit.Stack(Orientation.Vertical,
            UiKit.Text(row.Title, 15, "Text"),
            UiKit.Text(row.Subtitle, 12, row.Rejected ? "Danger" : "Muted"));
        titles.VerticalAlignment = VerticalAlignment.Center;
        titles.Margin = new Thickness(12, 0, 12, 0);
        var time = UiKit.Text(row.Time, 14, "Text");
        time.HorizontalAlignment = HorizontalAlignment.Right;
        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(time);
        if (row.Detail is { } detail)
        {
            var more = UiKit.Text(detail, 12, "Muted");
            more.HorizontalAlignment = HorizontalAlignment.Right;
            details.Children.Add(more);
        }
        // The middle column is star-sized, so the titles take the width left over by the icon and
        // the time column.
        var grid = UiKit.Columns(
            [UiKit.Auto, UiKit.Star, UiKit.Auto],
            icon, titles, details);
        var button = new Button
        {
            Content = grid,
            Template = RowTemplate(),
            MinHeight = 56,
            Padding = new Thickness(12, 9, 14, 9),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null
        };
        // A null Detail interpolates as empty, and Trim removes the trailing space it leaves.
        // Inner double spaces from other empty parts stay.
        AutomationProperties.SetName(button,
            $"{row.Title} {row.Subtitle} {row.Time} {row.Detail}".Trim());
        // The detail load is started and not awaited.
        button.Click += (_, _) => page.OpenDetailAsync(row.RecordId);
        return button;
    }

    private void ApplyNativeFrame()
    {
        // Win32 style index, the maximize-box style bit, and the DWM attribute numbers for dark
        // caption and corner preference.
        const int GwlStyle = -16;
        const int WsMaximizeBox = 0x10000;
        const int DwmUseImmersiveDarkMode = 20;
        const int DwmWindowCornerPreference = 33;
        // This needs the window's native handle, so it has to run once that handle exists.
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Read-modify-write clears only the maximize-box bit and keeps every other style bit.
        SetWindowLong(hwnd, GwlStyle, GetWindowLong(hwnd, GwlStyle) & ~WsMaximizeBox);
        int dark = 1;
        // A corner preference of 2 asks DWM for rounded corners. Both values pass by reference as
        // 4-byte ints.
        int round = 2;
        DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
        DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref round, sizeof(int));
    }

    // The self-drawn caption group: minimize and close.
    private void BuildCaptionButtons()
    {
        // Local factory for one caption button. Enter sets the hover background and glyph color,
        // and Leave restores transparent and #A6A6A6. The glyph's TextBlock has its own
        // Foreground, so only these handlers change its color.
        Button Caption(string glyph, string name, Action click, Brush hover, Brush hoverGlyph)
        {
            var text = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = UiKit.Hex("#A6A6A6"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var button = new Button
            {
                Content = text,
                Width = 46,
                Height = TitlebarHeight,
                Template = FlatTemplate(),
                Background = Brushes.Transparent,
                ToolTip = name,
                Focusable = false
            };
            // Focusable is false, so clicking a caption button does not pull keyboard focus from
            // the page.
            button.MouseEnter += (_, _) =>
            {
                button.Background = hover;
                text.Foreground = hoverGlyph;
            };
            button.MouseLeave += (_, _) =>
            {
                button.Background = Brushes.Transparent;
                text.Foreground = UiKit.Hex("#A6A6A6");
            };
            button.Click += (_, _) => click();
            // Inside the WindowChrome caption strip, clicks would otherwise go to the frame and
            // drag the window instead of reaching the button.
            WindowChrome.SetIsHitTestVisibleInChrome(button, true);
            return button;
        }

        // Minimize is added before close, so they sit left to right. Two 46 px buttons make up the
        // 92 px CaptionInset.
        captionButtons.Children.Add(Caption("\uE921", UiL10n.Text("window.minimize"),
            () => WindowState = WindowState.Minimized,
            UiKit.Hex("#2B2B2B"), UiKit.Hex("#FFFFFF")));
        captionButtons.Children.Add(Caption("\uE8BB", UiL10n.Text("common.close"),
            Close, UiKit.Hex("#C42B1C"), UiKit.Hex("#FFFFFF")));
    }

    /// <summary>
    /// Builds a new template on each call: a Border bound to the button's Background, so handler
    /// changes show, with the content centered. A mouse-over trigger sets the button's Foreground
    /// to the Text brush.
    /// </summary>
    internal static System.Windows.Controls.ControlTemplate FlatTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty,
            new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new System.Windows.Controls.ControlTemplate(typeof(Button))
        {
            VisualTree = border
        };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.ForegroundProperty, UiKit.B("Text")));
        template.Triggers.Add(hover);
        return template;
    }

    private void OnModelChanged(object sender, EventArgs e)
    {
        // Each model change queues its own Render at Render priority. Changes are not merged, so
        // three quick changes run Render three times.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Render));
    }

    private void OnLanguageChanged(object sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            // The menu is closed before its texts change.
            prompts.CloseMenu();
            Title = UiL10n.Text("product.name");
            productName.Text = Title;
            menuButton.ToolTip = UiL10n.Text("window.menu");
            // Clearing first keeps the rebuild from doubling the caption buttons, and the rebuilt
            // buttons read the new tooltips.
            captionButtons.Children.Clear();
            BuildCaptionButtons();
            Render();
            OnPlansChanged(this, EventArgs.Empty);
        }));
    }

    // Rebuilds the window from the model's state, never from its own content.
    private void Render()
    {
        // The robot setting is read back from settings on every render.
        SetRobotEnabled(model.Services.Settings.ReadRobotEnabled());
        // An expanded terminal shrinks the reserve to 6 px. Otherwise the menu stays clear of the
        // caption group, at 92 + 4 = 96 px.
        double menuReserve = terminal?.Mode == "expanded" ? 6 : CaptionInset + CaptionGap;
        menuButton.Margin = new Thickness(0, 0, menuReserve, 0);
        menuButton.Background = Brushes.Transparent;
        var promo = model.Promo;
        // The promo slot is emptied when the promo is not visible.
        promoHost.Child = promo.Visible ? BuildPromo(promo) : null;
        RenderAttentionBar();
        RenderHostedControl();
        MeasureBottomCards();

        // Remember where the departing page's scroll stood, by its own
        // identity, before the pane swaps.
        string key = $"{model.Page}:{model.Section}:{model.Settings?.Child}";
        // The departing scroller is found before the pane is replaced, because afterwards only the
        // new page is reachable.
        var departing = FindScroller(pageHost.Content as DependencyObject);
        if (pageKey != null && departing != null)
        {
            scrollOffsets[pageKey] = departing.VerticalOffset;
        }
        // Both are cleared before the new page is built, so PageBottomPadding reads 0 until new
        // content is set.
        pageScroll = null;
        pageScrollContent = null;

        // Any page value not listed falls through to the devices page.
        pageHost.Content = model.Page switch
        {
            ShellPage.Local => BuildLocalPage(),
            ShellPage.Settings => BuildSettingsPage(),
            ShellPage.Login => BuildLoginPage(),
            ShellPage.QuickReplies => BuildQuickRepliesPage(),
            _ => BuildDevicesPage(),
        };

        // Re-rendering the same page keeps its scroll position.
        if (pageKey == key && scrollOffsets.TryGetValue(key, out double offset))
        {
            // This is deferred to Loaded priority so the new scroller has measured its extent
            // before the offset is applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FindScroller(pageHost.Content as DependencyObject)?.ScrollToVerticalOffset(offset);
            }), DispatcherPriority.Loaded);
        }
        pageKey = key;
        ApplyBottomInset();
        RenderUpdatePrompt();
    }

    // The update prompt: opened on a pending update, confirmed once, and a
    // repeat render while it is open leaves it intact.
    private void RenderUpdatePrompt()
    {
        // With no pending update, any open prompt is closed.
        if (model.UpdatePrompt is not { } prompt)
        {
            prompts.CloseUpdatePrompt();
            return;
        }
        bool critical = prompt.Kind == "critical";
        bool wasOpen = prompts.UpdatePromptOpen;
        // The return value reports whether the prompt is open after the call, and the callbacks
        // are rebound on every render.
        bool opened = prompts.ShowUpdatePrompt(prompt,
            onConfirm: () =>
            {
                // Confirming a critical prompt leaves it open, so the only way out is through the
                // confirm action itself.
                if (!critical)
                {
                    prompts.CloseUpdatePrompt();
                }
                // The confirmation task is discarded, not awaited.
                _ = model.ConfirmUpdatePromptAsync();
            },
            onDismiss: () =>
            {
                if (!critical)
                {
                    prompts.CloseUpdatePrompt();
                }
                model.DismissUpdatePrompt(prompt);
            },
            // A critical prompt has no close control: confirmation is its
            // single exit.
            onClose: critical
                ? null
                : () =>
                {
                    prompts.CloseUpdatePrompt();
                    model.DismissUpdatePrompt(prompt);
                });
        // Shown is reported only when the prompt goes from closed to open, so repeat renders do
        // not report it again.
        if (opened && !wasOpen)
        {
            model.UpdatePromptShown();
        }
    }

    /// <summary>
    /// Depth-first search over panel children in order, a decorator's child and a content control's
    /// content, returning the first ScrollViewer found. Other element types are not searched, and
    /// null comes back when nothing matches.
    /// </summary>
    private static ScrollViewer FindScroller(DependencyObject node)
    {
        if (node == null)
        {
            return null;
        }
        if (node is ScrollViewer scroll)
        {
            return scroll;
        }
        if (node is Panel panel)
        {
            foreach (object child in panel.Children)
            {
                // Each panel child is cast to UIElement before recursing, and the first match ends
                // the search.
                if (FindScroller((UIElement)child) is { } found)
                {
                    return found;
                }
            }
        }
        if (node is Decorator decorator)
        {
            return FindScroller(decorator.Child);
        }
        if (node is ContentControl control)
        {
            return FindScroller(control.Content as DependencyObject);
        }
        return null;
    }
}
