using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.Remote;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// The small always-on-top notice that this computer is being controlled, shown once per
/// connection: it tells the resident when it was shown and when it was dismissed, and offers the
/// disconnect. The window counts among the shell's windows while it is up.
/// </summary>
internal sealed class ConnectedNoticePresenter(UiServiceClient client, Action<Window> track) : IDisposable
{
    private Window? window;
    private string? token;
    private TextBlock? state;
    private Button? disconnect;

    /// <summary>Shows, refreshes or closes the notice for the resident's notice and the current hosted control.</summary>
    public void Update(HostedControlView? notice, HostedControlView? hostedControl)
    {
        if (notice is null || notice.Phase != HostedControlPhase.Connected)
        {
            Close();
            return;
        }
        var current = hostedControl is { } hosted && hosted.Token == notice.Token ? hosted : notice;
        if (window is null || token != notice.Token)
        {
            Close();
            Open(notice);
        }
        var (title, button, enabled) = UiPresentation.HostedControl(current);
        state!.Text = current.DeviceName + " · " + title;
        disconnect!.Content = button;
        disconnect.IsEnabled = enabled;
    }

    private void Open(HostedControlView notice)
    {
        token = notice.Token;
        var shown = notice.Token;
        state = UiKit.Para("", 13, "Text", 1.4);
        disconnect = UiKit.Button("", "MiniButton", () => _ = client.Notifications.DisconnectHostedControlAsync(shown));
        disconnect.Foreground = UiKit.B("Danger");
        disconnect.BorderBrush = UiKit.B("DangerBorder");
        var dismiss = UiKit.IconButton(UiKit.Icon(UiKit.DismissPath, 14), UiL10n.Text("notice.dismiss"), () => Dismiss(shown), 28, "Hover", "Muted");
        var icon = UiKit.IconTile(UiKit.HostedPath, 36);
        icon.Margin = new Thickness(0, 0, 12, 0);
        disconnect.Margin = new Thickness(12, 0, 4, 0);
        var card = UiKit.Card(UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto, UiKit.Auto], icon, state, disconnect, dismiss),
            14, "Raised", "BorderStrong", new Thickness(12, 10, 8, 10));
        card.Margin = new Thickness(16);
        card.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = 0.5, Color = Colors.Black };
        var area = SystemParameters.WorkArea;
        window = new Window
        {
            Title = UiL10n.Text("product.name"), Content = card, Width = 400, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, FontFamily = UiKit.F("UiFont"),
            WindowStartupLocation = WindowStartupLocation.Manual, Left = area.Right - 400, Top = area.Top
        };
        window.Resources.MergedDictionaries.Add(Theme.Shared);
        var opened = window;
        // Closing the notice any other way counts as dismissing it.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(window, opened)) { window = null; client.DismissConnectedNotice(shown); }
        };
        track(window);
        window.Show();
        client.ConnectedNoticeShown(shown);
    }

    private void Dismiss(string shown)
    {
        client.DismissConnectedNotice(shown);
        Close();
    }

    private void Close()
    {
        var closing = window;
        window = null;
        closing?.Close();
    }

    public void Dispose() => Close();
}
