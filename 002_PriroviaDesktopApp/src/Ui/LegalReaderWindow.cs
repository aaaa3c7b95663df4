using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Prirovia.Desktop.Resident;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// Reads one public legal page in an embedded browser, without leaving the app. The reader model
/// decides every navigation and request; this window only carries them out. One window per
/// document: opening it again brings the open one forward.
/// </summary>
public sealed class LegalReaderWindow : Window, ILegalReaderView
{
    private static readonly Dictionary<string, LegalReaderWindow> open = new();
    private readonly LegalReader reader;
    private readonly WebView2 web = new();

    private LegalReaderWindow(string kind)
    {
        reader = new LegalReader(kind, this);
        Resources.MergedDictionaries.Add(Theme.Shared);
        Title = reader.Title;
        Icon = UiKit.AppIcon();
        Width = LegalDocuments.Width;
        Height = LegalDocuments.Height;
        MinWidth = LegalDocuments.MinWidth;
        MinHeight = LegalDocuments.MinHeight;
        Background = UiKit.Hex(LegalDocuments.Background);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        web.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(DesktopDataLocation.Resolve().ControllerRoot, "webview")
        };
        Content = web;
        SourceInitialized += (_, _) => NativeWindow.DarkFrame(this);
        Closed += (_, _) =>
        {
            reader.Closed();
            web.Dispose();
        };
    }

    public static void Open(Window owner, string kind)
    {
        if (open.TryGetValue(kind, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        var window = new LegalReaderWindow(kind) { Owner = owner };
        open[kind] = window;
        window.Closed += (_, _) => open.Remove(kind);
        // The browser needs a shown window to start in; the reader then loads its status page.
        window.Show();
        _ = window.StartAsync();
    }

    private async Task StartAsync()
    {
        try { await web.EnsureCoreWebView2Async(); }
        catch (Exception error) when (error is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Content = UiKit.Para(UiL10n.Text("legal.reader_unavailable"), 14, "Muted");
            return;
        }
        var core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.NavigationStarting += (_, args) =>
        {
            switch (reader.NavigationStarting(args.NavigationId, args.Uri, args.IsRedirected))
            {
                case LegalNavigation.Allow:
                    return;
                case LegalNavigation.Retry:
                    args.Cancel = true;
                    Dispatcher.BeginInvoke(reader.Load);
                    return;
                case LegalNavigation.Fail:
                    args.Cancel = true;
                    Dispatcher.BeginInvoke(reader.ShowFailure);
                    return;
                default:
                    args.Cancel = true;
                    return;
            }
        };
        core.NavigationCompleted += (_, args) => reader.NavigationCompleted(args.NavigationId, args.IsSuccess,
            args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled, args.HttpStatusCode, core.Source);
        // Subresources go through the same policy; a refused one gets an empty 403.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            if (!LegalDocuments.AllowsRequest(args.Request.Uri, args.Request.Method))
                args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        };
        reader.Load();
    }

    public void ShowStatus(string html) => web.CoreWebView2?.NavigateToString(html);

    public void Navigate(string url) => web.CoreWebView2?.Navigate(url);

    public void Stop() => web.CoreWebView2?.Stop();

    void ILegalReaderView.Show()
    {
        if (!IsVisible) Show();
    }

    public IDisposable StartTimer(TimeSpan delay, Action elapsed)
    {
        var timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = delay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            elapsed();
        };
        timer.Start();
        return new TimerHandle(timer.Stop);
    }

    private sealed class TimerHandle(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
