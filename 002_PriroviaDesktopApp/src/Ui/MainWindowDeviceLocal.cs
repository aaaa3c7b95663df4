/*
 * Builds the WPF elements for the device list and the "this computer" page of the main window: a
 * card for the local host, one row per remote device, an offline badge, a spinner, an empty-state
 * block and the local host page. Each builder reads the view model in this.model and wires mouse
 * and keyboard handlers back to model methods such as Connect, Select, ActivateDeviceAsync and
 * RunDeviceMenuAsync. RefreshWakeReport loads a wake report off the UI thread, then updates the
 * wakeReport, wakeReadAt and wakeLoading fields on the dispatcher and re-renders if the local page
 * is showing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Prirovia.Desktop.Host.Power;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.App.Ui;

public sealed partial class MainWindow
{
    private UIElement BuildLocalCard()
    {
        var local = this.model.LocalHost;
        var tone = ToneBrush(local.Tone);
        var name = UiKit.Text(this.model.LocalHostNamed ? UiL10n.Format("devices.this_named", this.model.LocalHostName) : this.model.LocalHostName, 15, "Text", 1.35);
        var state = new StackPanel { Orientation = Orientation.Horizontal };
        // The dot colour maps Ready to Accent, Attention to Warning and Blocked to Danger; any
        // other tone, including Progress and Idle, falls through to Offline.
        var dot = UiKit.Dot(7, ((Func<Brush>)(() => { return local.Tone == UiTone.Ready ? UiKit.B("Accent") : local.Tone == UiTone.Attention ? UiKit.B("Warning") : local.Tone == UiTone.Blocked ? UiKit.B("Danger") : UiKit.B("Offline"); }))());
        dot.Margin = new Thickness(0, 0, 6, 0);
        state.Children.Add(dot);
        var stateText = UiKit.Text(local.State, 12, "Text", 1.4);
        // Progress and Idle states stay muted so only tones with a meaning get coloured through
        // ToneBrush.
        stateText.Foreground = local.Tone is UiTone.Progress or UiTone.Idle ? UiKit.B("Muted") : tone;
        state.Children.Add(stateText);
        if (this.model.LocalHostPlatform.Length > 0)
        {
            var platform = UiKit.Text("· " + this.model.LocalHostPlatform, 12, "Muted", 1.4);
            platform.Margin = new Thickness(6, 0, 0, 0);
            state.Children.Add(platform);
        }
        var center = UiKit.Stack(Orientation.Vertical, name, state);
        center.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new Thickness(0, 2, 0, 0);

        // A null label means the host has no action. The button is still built, with the retry
        // text as a fallback, but it is collapsed so the grid columns keep their layout.
        var actionLabel = UiPresentation.LocalHostActionLabel(local);
        var action = UiKit.Button(actionLabel ?? UiL10n.Text("common.retry"), "MiniPrimaryButton", () => _ = this.model.LocalHostActionAsync());
        action.Visibility = actionLabel != null ? Visibility.Visible : Visibility.Collapsed;
        action.Margin = new Thickness(12, 0, 0, 0);
        // The chevron button calls the same ShowLocal as clicking the card itself, so it only adds
        // a visible target.
        var settings = UiKit.IconButton(UiKit.Icon("m9 6 6 6-6 6", 20, null, 1.6), UiL10n.Text("device.host_settings"), this.model.ShowLocal, Prirovia.Desktop.App.Ui.MainWindow.TitlebarHeight, "Raised", "Subtle");
        settings.Width = 28;
        settings.Margin = new Thickness(12, 0, 0, 0);
        var tile = UiKit.IconTile("M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4");
        tile.Margin = new Thickness(0, 0, 12, 0);
        // The tile column is 52 px wide (IconTile plus its 12 px right margin). That is why the
        // detail lines below use a left margin of 52, which lines them up with the name column.
        var line = UiKit.Columns([UiKit.Px(52), UiKit.Star, UiKit.Auto, UiKit.Auto], tile, center, action, settings);
        var body = new StackPanel();
        body.Children.Add(line);
        // Detail becomes a link to the plans page when DetailOpensPlans is set; otherwise it is
        // plain wrapping text, and an empty Detail adds nothing.
        if (local.Detail.Length > 0 && local.DetailOpensPlans)
        {
            var planButton = Link(local.Detail, this.model.OpenPlans);
            planButton.HorizontalAlignment = HorizontalAlignment.Left;
            planButton.Margin = new Thickness(52, 8, 0, 0);
            body.Children.Add(planButton);
        }
        else if (local.Detail.Length > 0)
        {
            var detail = UiKit.Text(local.Detail, 12, "Subtle", 1.45);
            detail.TextWrapping = TextWrapping.Wrap;
            detail.TextTrimming = TextTrimming.None;
            detail.Margin = new Thickness(52, 8, 0, 0);
            body.Children.Add(detail);
        }
        var card = UiKit.Card(body, 14, "Surface", "BorderStrong", new Thickness(12));
        card.Margin = new Thickness(0, 0, 0, 14);
        card.Cursor = Cursors.Hand;
        card.MouseEnter += (_, _) => card.Background = UiKit.B("Hover");
        card.MouseLeave += (_, _) => card.Background = UiKit.B("Surface");
        card.MouseLeftButtonUp += (_, args) =>
        {
            // A click whose original source is a Button is left to that button (action or
            // settings); any other click on the card opens the local host view.
            if (args.OriginalSource is not System.Windows.Controls.Button)
            {
                this.model.ShowLocal();
            }
        };
        return card;
    }

    /// <summary>
    /// Online rows get a connect button and a "more" menu button; offline rows are dimmed and show
    /// either a spinner (while checking) or an offline badge, plus a remove button.
    /// </summary>
    private Border BuildDeviceRow(DeviceRowView row)
    {
        var icon = UiKit.IconTile(row.Laptop ? "M6 5h12a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V7a2 2 0 0 1 2-2z M2 19h20" : "M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4");
        var name = UiKit.Text(row.Name, 15, "Text", 1.35);
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        var dot = UiKit.Dot(7, row.Online ? UiKit.B("Accent") : UiKit.B("Offline"));
        dot.Margin = new Thickness(0, 0, 6, 0);
        meta.Children.Add(dot);
        meta.Children.Add(UiKit.Text(row.Meta, 12, "Muted", 1.4));
        var center = UiKit.Stack(Orientation.Vertical, name, meta);
        center.VerticalAlignment = VerticalAlignment.Center;
        center.Margin = new Thickness(12, 0, 12, 0);
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (row.Online)
        {
            var connect = UiKit.Button(row.ConnectLabel, "MiniPrimaryButton", () => this.model.Connect(row.DeviceId));
            connect.IsEnabled = row.ConnectEnabled;
            trailing.Children.Add(connect);
            var more = UiKit.IconButton(UiKit.MoreIcon(18), UiL10n.Text("common.more"), null, 32, "Selected", "Subtle");
            more.Margin = new Thickness(4, 0, 0, 0);
            more.Click += (_, _) =>
            {
                // The menu anchor is taken 216 units left of the button's right edge and 4 below
                // its bottom, translated into the prompts layer's coordinates. With a 32-wide
                // button the x offset is 32 − 216 = −184.
                var point = more.TranslatePoint(new Point(more.ActualWidth - 216, more.ActualHeight + 4),
                    this.prompts);
                OpenDeviceMenu(row.DeviceId, point);
            };
            trailing.Children.Add(more);
        }
        else
        {
            icon.Opacity = 0.45;
            center.Opacity = 0.45;
            trailing.Children.Add(row.Checking ? Spinner() : OfflineBadge());
            // Removing reuses the device menu's "delete" action, so it follows the same path as
            // choosing delete from the context menu.
            var remove = UiKit.IconButton(UiKit.Icon("M4 7h16M10 11v6m4-6v6M6 7l1 13h10l1-13M9 7V4h6v3", 18, null, 1.6), UiL10n.Text("devices.remove_del"), () => _ = this.model.RunDeviceMenuAsync(row.DeviceId, "delete"), 32, "Selected", "Subtle");
            // The tooltip text is generic, so the automation name adds the device name so screen
            // readers can tell rows apart.
            AutomationProperties.SetName(remove, UiL10n.Format("devices.remove_named", row.Name));
            remove.MouseEnter += (_, _) => remove.Foreground = UiKit.B("Danger");
            remove.MouseLeave += (_, _) => remove.Foreground = UiKit.B("Subtle");
            trailing.Children.Add(remove);
        }
        var content = (Panel)UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto], icon, center, trailing);
        var card = UiKit.Card(content, 14, "Surface", "BorderStrong", new Thickness(12, 10, 10, 10));
        card.MinHeight = 64;
        card.ToolTip = row.Name;
        card.Focusable = true;
        // The card is focusable so KeyDown reaches it; clearing FocusVisualStyle removes WPF's
        // default dashed focus rectangle.
        card.FocusVisualStyle = null;
        card.Background = row.Selected ? UiKit.B("Selected") : UiKit.B("Surface");
        card.Cursor = row.Online ? Cursors.Hand : Cursors.Arrow;
        // Hover colouring is skipped for the selected row so the selection highlight stays
        // visible; MouseLeave restores whichever of the two applies.
        card.MouseEnter += (_, _) => { if (!row.Selected) card.Background = UiKit.B("Hover"); };
        card.MouseLeave += (_, _) => card.Background = row.Selected ? UiKit.B("Selected") : UiKit.B("Surface");
        card.MouseLeftButtonDown += (_, args) =>
        {
            // A double click on an online row connects and returns early, so the card is not
            // focused on that press.
            if (args.ClickCount == 2 && row.Online) { this.model.Connect(row.DeviceId); return; }
            card.Focus();
        };
        card.MouseLeftButtonUp += (_, args) =>
        {
            // Only single clicks select. The up event of a double click's second press (ClickCount
            // 2) is ignored, and so are clicks landing anywhere inside a button, found by walking
            // up the tree.
            if (args.ClickCount != 1 || IsInButton(args.OriginalSource as DependencyObject))
            {
                return;
            }
            this.model.Select(row.DeviceId);
            // Clicking an offline row also asks the model to activate it, besides selecting it.
            if (!row.Online) _ = this.model.ActivateDeviceAsync(row.DeviceId);
        };
        card.MouseRightButtonUp += (_, args) =>
        {
            this.model.Select(row.DeviceId);
            // The menu opens at the pointer position in prompts coordinates; marking the event
            // handled stops the right click from bubbling to ancestors.
            OpenDeviceMenu(row.DeviceId, args.GetPosition(this.prompts));
            args.Handled = true;
        };
        card.KeyDown += (_, args) =>
        {
            // Enter activates any row. Back and Delete remove only offline rows. Any other key
            // returns before Handled is set, so it keeps bubbling.
            if (args.Key == Key.Enter) _ = this.model.ActivateDeviceAsync(row.DeviceId);
            else if ((args.Key is Key.Back or Key.Delete) && !row.Online) _ = this.model.RunDeviceMenuAsync(row.DeviceId, "delete");
            else return;
            args.Handled = true;
        };
        return card;
    }

    private static Border OfflineBadge() => new()
    {
        Child = UiKit.Text(UiL10n.Text("connection.offline"), 12, "Muted", 1.2),
        Background = UiKit.B("Hover"),
        BorderBrush = UiKit.B("Border"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 1, 8, 1),
        Margin = new Thickness(0, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    private static FrameworkElement Spinner(double size = 14)
    {
        // Dash lengths are in units of StrokeThickness (2). Math.PI * (size − 2) / 2 is the
        // stroke's circumference in those units, so the arc is 75 % dash and 25 % gap. For size
        // 14: 18.85 units, i.e. a dash of 14.14 and a gap of 4.71, which is 28.27 + 9.42 = 37.70
        // px = π·12.
        var spinner = new Ellipse { Width = size, Height = size, Stroke = UiKit.B("Accent"), StrokeThickness = 2, StrokeDashArray = [Math.PI * (size - 2) / 2 * 0.75, Math.PI * (size - 2) / 2 * 0.25], StrokeDashCap = PenLineCap.Round, RenderTransformOrigin = new Point(0.5, 0.5), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var rotate = new RotateTransform();
        spinner.RenderTransform = rotate;
        AutomationProperties.SetName(spinner, UiL10n.Text("connection.checking_online"));
        // One full turn every 800 ms, repeated forever; RenderTransformOrigin 0.5,0.5 keeps the
        // rotation centred on the ellipse.
        rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(800)) { RepeatBehavior = RepeatBehavior.Forever });
        return spinner;
    }

    /// <summary>
    /// Returns true when the node or any ancestor is a Button; a null node returns false at once.
    /// </summary>
    private static bool IsInButton(DependencyObject? node)
    {
        while (node != null)
        {
            if (node is System.Windows.Controls.Button) return true;
            // VisualTreeHelper.GetParent only accepts Visual or Visual3D. Content elements such as
            // a Run inside a TextBlock fall back to their logical parent, so the walk continues
            // instead of throwing.
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// The subtitle is only added when Title is non-empty, and it is added even if Sub itself is
    /// empty.
    /// </summary>
    private UIElement BuildEmptyState((string Title, string Sub, string? Action) empty)
    {
        var block = new StackPanel { Margin = new Thickness(16, 34, 16, 34), HorizontalAlignment = HorizontalAlignment.Center };
        if (empty.Title.Length > 0)
        {
            var title = UiKit.Text(empty.Title, 15);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            block.Children.Add(title);
            var sub = UiKit.Text(empty.Sub, 13, "Muted");
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            sub.Margin = new Thickness(0, 6, 0, 0);
            block.Children.Add(sub);
        }
        if (empty.Action is string actionLabel)
        {
            var action = UiKit.Button(actionLabel, "MiniPrimaryButton", this.model.OpenLogin);
            // The sign-in button is enabled only when the account is signed out and configured;
            // otherwise it shows but cannot be pressed.
            action.IsEnabled = this.model.Account.Status == AccountStatus.SignedOut && this.model.Account.Configured;
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 14, 0, 0);
            block.Children.Add(action);
        }
        return block;
    }

    private UIElement BuildLocalPage()
    {
        var local = this.model.LocalHost;
        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
        center.Children.Add(UiKit.Text(this.model.LocalHostName, 14, "Text", 1.4));
        if (this.model.LocalPageMeta.Length > 0)
        {
            center.Children.Add(UiKit.Text(this.model.LocalPageMeta, 12, "Muted", 1.4));
        }
        var stateText = UiKit.Text(local.State, 13);
        // Only Ready, Attention and Blocked are coloured, as on the local card; other tones are
        // muted.
        stateText.Foreground = local.Tone is UiTone.Ready or UiTone.Attention or UiTone.Blocked ? ToneBrush(local.Tone) : UiKit.B("Muted");
        var header = UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto], UiKit.IconTile("M5 4h14a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z M8 21h8m-4-4v4", Prirovia.Desktop.App.Ui.MainWindow.TitlebarHeight), center, stateText);
        header.Margin = new Thickness(14, 8, 12, 8);
        header.MinHeight = 34;

        var stack = new StackPanel();
        stack.Children.Add(List(header));
        // LocalClockNotice is a nullable tuple; the section appears only when it has a value.
        if (this.model.LocalClockNotice is var notice && notice != null)
        {
            var (title, detail) = notice.Value;
            var clockTitle = UiKit.Text(title, 14, "Text", 1.4);
            clockTitle.Foreground = ToneBrush(UiTone.Attention);
            var clockDetail = UiKit.Text(detail, 12, "Muted", 1.4);
            clockDetail.TextWrapping = TextWrapping.Wrap;
            clockDetail.TextTrimming = TextTrimming.None;
            var clock = new StackPanel { Margin = new Thickness(14, 8, 12, 8) };
            // The notice title is left out when it equals the header's state text, so the same
            // words do not appear twice.
            if (local.State != title) clock.Children.Add(clockTitle);
            clock.Children.Add(clockDetail);
            stack.Children.Add(List(clock));
        }
        if (this.model.LocalRenameVisible)
        {
            var renameButton = UiKit.Button(UiL10n.Text("device.rename"), "MiniButton", () => _ = this.model.RenameLocalAsync());
            stack.Children.Add(List(Row(UiL10n.Text("device.computer_name"), this.model.LocalComputerName, renameButton)));
        }
        stack.Children.Add(SectionLabel(UiL10n.Text("device.info")));
        stack.Children.Add(List(this.model.LocalInfoRows.Select(InfoRow).ToArray()));
        // The wake rows appear only when UiPresentation allows the wake self-check row.
        if (UiPresentation.WakeSelfCheckRowVisible)
        {
            stack.Children.Add(WakeRows());
        }
        return Page(PageHead(UiL10n.Text("device.this_computer")), Scroll(stack, settings: true));
    }

    private void RefreshWakeReport()
    {
        // Calls are throttled in two ways: none while a load is in flight, and none within 60000
        // ms of the last read. For example, a read at tick 100000 and a call at 150000 gives 50000
        // < 60000, so the call returns.
        if (wakeLoading || (wakeReadAt is { } readAt && Environment.TickCount64 - readAt < 60000)) return;
        wakeLoading = true;
        _ = Task.Run(async () =>
        {
            WakeReport? report = null;
            // Any failure leaves report null. It is then replaced with an empty report and
            // wakeReadAt is still stamped, so a failing source is retried no sooner than 60 s
            // later.
            try { report = await WakeReportSource(); } catch { }
            // The fields and Render are touched only on the dispatcher thread, so the background
            // task never mutates window state directly.
            await this.Dispatcher.InvokeAsync(() =>
            {
                wakeReport = report ?? new WakeReport(
                    false,
                    Array.Empty<WakeAdapter>(),
                    false,
                    Array.Empty<KeyValuePair<string, string>>());
                wakeReadAt = Environment.TickCount64;
                wakeLoading = false;
                // A report that arrives after the user left the local page is stored without
                // re-rendering.
                if (model.Page == ShellPage.Local)
                {
                    Render();
                }
            });
        });
    }
}
