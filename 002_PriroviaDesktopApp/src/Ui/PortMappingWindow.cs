using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// Port mapping for one host: the host's listening ports and the manual ones, each switched on or
/// off, opened or copied as a local address. Closing the window stops every mapping.
/// </summary>
public sealed class PortMappingWindow : Window, IPortMappingHost
{
    /// <summary>
    /// The prompt layer is added to the grid after the page, so toasts, forms and menus draw above
    /// it.
    /// </summary>
    private readonly PromptLayer prompts = new();
    private readonly ContentControl page = new() { Focusable = false };

    public PortMappingWindow(string hostDeviceId, Func<string> hostName, IKernelDataSessions sessions, ISettingsStore store)
    {
        Resources.MergedDictionaries.Add(Theme.Shared);
        Icon = UiKit.AppIcon();
        Width = 480;
        Height = 600;
        MinWidth = 400;
        MinHeight = 420;
        Background = UiKit.B("Page");
        Foreground = UiKit.B("Text");
        FontFamily = UiKit.F("SettingsFont");
        UseLayoutRounding = true;
        // The model takes this window as its host, so it is built before the first Render, which
        // reads it.
        Model = new PortMappingViewModel(hostDeviceId, hostName, sessions, store, this);
        var root = new Grid();
        root.Children.Add(page);
        root.Children.Add(prompts);
        Content = root;
        // The native handle exists only from SourceInitialized on, so the frame is styled there.
        SourceInitialized += (_, _) => NativeWindow.DarkFrame(this);
        // Changes are queued onto the dispatcher, which lets the model raise them from any thread;
        // each one rebuilds the whole page.
        Model.Changed += (_, _) => Dispatcher.BeginInvoke(Render);
        DisplayLanguage.Changed += OnLanguageChanged;
        // The static language event is unhooked so it does not keep a closed window alive;
        // disposing the model ends its mappings.
        Closed += (_, _) =>
        {
            DisplayLanguage.Changed -= OnLanguageChanged;
            Model.Dispose();
        };
        Render();
    }

    public PortMappingViewModel Model { get; }

    /// <summary>
    /// Mapping starts only when Start is called, not when the window is constructed.
    /// </summary>
    public void Start() => Model.Start();

    private void OnLanguageChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Render);

    private void Render()
    {
        Title = PortMappingViewModel.Title + " · " + Model.HostName;
        var body = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
        if (Model.Banner is { } banner)
        {
            var text = UiKit.Stack(Orientation.Vertical, UiKit.Text(banner.Title, 13, "Text"));
            if (banner.Body is { } detail) text.Children.Add(UiKit.Para(detail, 12, "Muted"));
            if (banner.Extra is { } extra) text.Children.Add(UiKit.Para(extra, 12, "Accent"));
            // An empty Border fills the Auto column when there is no action, so the two-column
            // layout stays the same.
            UIElement action = banner.Action is { } label ? UiKit.Button(label, "MiniButton", Model.Retry) : new Border();
            var card = UiKit.Card(UiKit.Columns([UiKit.Star, UiKit.Auto], text, action), 12, "Raised", "BorderStrong", new Thickness(12, 8, 8, 8));
            card.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(card);
        }
        switch (Model.Page)
        {
            case "loading":
                // An empty detail makes Notice show the title alone.
                body.Children.Add(Notice(PortMappingViewModel.LoadingTitle, ""));
                break;
            case "empty":
                body.Children.Add(Notice(PortMappingViewModel.EmptyTitle, Model.EmptyBody));
                break;
            case "host-off":
                body.Children.Add(Notice(PortMappingViewModel.HostOffTitle, Model.HostOffBody));
                break;
            case "unsupported":
                body.Children.Add(Notice(PortMappingViewModel.UnsupportedTitle, ""));
                break;
            default:
                // The refresh task is discarded; its outcome comes back through Model.Changed.
                var refresh = UiKit.Button(PortMappingViewModel.RefreshLabel, "MiniTextButton", () => _ = Model.RefreshAsync());
                body.Children.Add(Heading(Model.RunningHeading, refresh));
                body.Children.Add(Rows(Model.FoundRows));
                var add = UiKit.Button(PortMappingViewModel.AddLabel, "MiniTextButton", () => _ = Model.AddPortAsync());
                body.Children.Add(Heading(PortMappingViewModel.ManualHeading, add));
                body.Children.Add(Rows(Model.ManualRows));
                break;
        }
        var foot = UiKit.Columns([UiKit.Star, UiKit.Auto],
            UiKit.Text(Model.FootLeft, 12, "Subtle"), UiKit.Text(PortMappingViewModel.StopsOnClose, 12, "Subtle"));
        foot.Margin = new Thickness(16, 8, 16, 10);
        // The footer is added to the dock first, so the scroller added after it fills the space
        // above.
        DockPanel.SetDock(foot, Dock.Bottom);
        var dock = new DockPanel();
        dock.Children.Add(foot);
        dock.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        page.Content = dock;
    }

    private static UIElement Notice(string title, string detail)
    {
        var stack = new StackPanel { Margin = new Thickness(12, 48, 12, 0), HorizontalAlignment = HorizontalAlignment.Center };
        var heading = UiKit.Text(title, 15, "Text");
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(heading);
        if (detail.Length > 0)
        {
            var text = UiKit.Para(detail, 13, "Muted");
            text.TextAlignment = TextAlignment.Center;
            text.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(text);
        }
        return stack;
    }

    private static UIElement Heading(string title, Button action)
    {
        var row = UiKit.Columns([UiKit.Star, UiKit.Auto], UiKit.Text(title, 12, "Subtle"), action);
        row.Margin = new Thickness(4, 4, 0, 6);
        return row;
    }

    private UIElement Rows(IReadOnlyList<PortMappingRow> rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (stack.Children.Count > 0) stack.Children.Add(UiKit.Divider());
            // The remote port is the row's key; every handler below captures it instead of the
            // row.
            var port = row.RemotePort;
            var text = UiKit.Stack(Orientation.Vertical, UiKit.Text(row.Title, 14, "Text", 1.4),
                UiKit.Text(row.On && row.LocalPort is not null ? row.Address : row.Subtitle, 12, row.Tone == "error" ? "Danger" : "Muted", 1.4));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (row.On && row.LocalPort is not null)
            {
                actions.Children.Add(MainWindow.MiniButton(PortMappingViewModel.OpenLabel, () => Model.OpenInBrowser(port)));
                actions.Children.Add(MainWindow.MiniButton(PortMappingViewModel.CopyLabel, () => Model.CopyAddress(port)));
            }
            // No action is passed here: Click is attached below so the handler can measure the
            // button itself.
            var more = UiKit.IconButton(UiKit.MoreIcon(16), UiL10n.Text("common.more"), null, 28, "Hover", "Subtle");
            // The menu is placed 216 units left of the button's right edge and 4 below it, in the
            // prompt layer's coordinates.
            more.Click += (_, _) => prompts.ShowMenu(Model.RowMenu(port), more.TranslatePoint(new Point(more.ActualWidth - 216, more.ActualHeight + 4), prompts),
                key => _ = Model.RunRowMenuAsync(port, key));
            actions.Children.Add(more);
            var toggle = UiKit.Switch(row.On, row.CanToggle, row.Title, () => Model.Toggle(port));
            toggle.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(toggle);
            var line = UiKit.Columns([UiKit.Star, UiKit.Auto], text, actions);
            line.Margin = new Thickness(14, 8, 10, 8);
            stack.Children.Add(line);
        }
        // With no rows, an empty Border is returned instead of a bare card.
        if (stack.Children.Count == 0) return new Border();
        var card = UiKit.Card(stack, 14, "Surface", "BorderStrong");
        card.Margin = new Thickness(0, 0, 0, 12);
        // Clip radius 13 sits inside the card's 14 so the rows stay within the 1-pixel border.
        UiKit.RoundClip(stack, 13);
        return card;
    }

    public void CopyText(string text)
    {
        try { Clipboard.SetText(text); }
        catch (COMException) { Toast(UiL10n.Text("clipboard.copy_failed")); }
    }

    public void OpenExternal(string url)
    {
        // Only the local end of a mapping is opened from here.
        if (!url.StartsWith("http://localhost:", StringComparison.Ordinal)) throw new InvalidOperationException("external-url-refused");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }

    public void Toast(string text) => prompts.Toast(text);

    public Task<IReadOnlyList<string>?> FormAsync(FormOptions options) => prompts.FormAsync(options);
}
