/*
 * Runs the surface child process: it reads a one-time secret from stdin, connects to the resident
 * parent's pipe, and hosts the WPF shell over that link. The static Run builds the Application,
 * the dispatcher context, a MediaLoop and a SurfaceRunner, then hands control to RunShell.
 * RunShell does its link-side setup on the loop thread, subscribes to the client's events, and
 * runs the dispatcher until Exit calls Shutdown. Every window goes through Track; closing the last
 * window, a closed link, a quit request or a failed client start all end in Exit.
 */
namespace Prirovia.Desktop.App.Surface;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prirovia.Desktop.App.Ui;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.Remote;
using Prirovia.Desktop.Ui.ViewModels;

/// <summary>
/// Hosts the WPF shell in its own process.
/// The shell talks to the resident kernel through the surface link.
/// </summary>
internal static class SurfaceProcess
{
    /// <summary>
    /// Forwards every IUiHost call to Target, so MainShellViewModel can be given a host before the
    /// MainWindow that fills the role exists; Target must be set before any member is called.
    /// </summary>
    private sealed class DeferredHost : IUiHost
    {
        public IUiHost Target { get; set; }

        public Task<bool> ConfirmAsync(ConfirmOptions options, Func<Action<string>, Task<string>> onConfirm = null) =>
            this.Target.ConfirmAsync(options, onConfirm);

        public Task<bool> SheetAsync(ConfirmOptions options, Func<Action<SheetStep>, Task<SheetStep>> onConfirm, CancellationToken dismiss = default) =>
            this.Target.SheetAsync(options, onConfirm, dismiss);

        public Task<IReadOnlyList<string>> FormAsync(FormOptions options) => this.Target.FormAsync(options);

        public void Toast(string text) => this.Target.Toast(text);

        public void CopyText(string text) => this.Target.CopyText(text);

        public void OpenPlans() => this.Target.OpenPlans();

        public void OpenLegal(string document) => this.Target.OpenLegal(document);

        public Task<bool> VerifyPhoneAsync(PhoneVerificationViewModel sheet) => this.Target.VerifyPhoneAsync(sheet);

        public Task<string> ChooseSavePathAsync(SaveFileRequest request) => this.Target.ChooseSavePathAsync(request);

        public void OpenExternal(string url) => this.Target.OpenExternal(url);
    }

    /// <summary>
    /// Writes are serialized under LogGate, and each line gets the elapsed time as a whole number
    /// of milliseconds padded to eight characters, so 1234.6 ms prints as "[    1235 ms]"; write
    /// failures are swallowed, so logging cannot throw into the caller.
    /// </summary>
    private static void Log(string line)
    {
        using (LogGate.EnterScope())
        {
            try { LogOut.Value?.WriteLine($"[{Clock.Elapsed.TotalMilliseconds,8:F0} ms] {line}"); } catch { }
        }
    }

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Lock LogGate = new();

    /// <summary>
    /// Built on first use. AutoFlush pushes out each line as soon as it is written; if stdout
    /// cannot be opened the value is null and Log drops lines.
    /// </summary>
    private static readonly Lazy<TextWriter?> LogOut = new(() =>
    {
        try { return new StreamWriter(Console.OpenStandardOutput(), ChildLogEncoding.Utf8) { AutoFlush = true }; }
        catch { return null; }
    });

    /// <summary>
    /// Holds the shell's shared state. Static Run sets application, ui, loop, link, idleTrim and
    /// portMappings; Run() sets client, broker and both session sets on the loop thread;
    /// connectedNotice and main are filled in later on the UI thread.
    /// </summary>
    private sealed class SurfaceRunner
    {
        public List<Window> windows = new();
        public bool exiting;
        public IdleMemoryTrim idleTrim;
        public ConnectedNoticePresenter connectedNotice;

        public Application application;
        public MainWindow main;
        public SurfaceKernelDataSessions dataSessions;
        public UiServiceClient client;
        public MediaLoop loop;
        public SurfaceBrokerClient broker;
        public SurfaceKernelDataSessions portMappingSessions;
        public Dictionary<string, PortMappingWindow> portMappings;
        public string portMappingAccount;
        public SurfaceLink link;
        public DispatcherSynchronizationContext ui;

        /// <summary>
        /// The main window is not counted, so with only the main window open, memory can still be
        /// trimmed.
        /// </summary>
        public bool hasVisibleWindow() => this.windows.Any(window => window is SessionWindow or PortMappingWindow);

        public void UpdateIdleMemoryTrim()
        {
            if (!exiting && !hasVisibleWindow()) idleTrim.Request();
        }

        public void Exit()
        {
            // The exiting flag makes Exit run once; later calls, including the deferred ones
            // scheduled by window Closed handlers, return here.
            if (exiting) return; exiting = true;
            connectedNotice?.Dispose();
            idleTrim.Dispose();
            // Iterates a copy because each Close runs the Track handler, which removes the window
            // from the list.
            foreach (var w in windows.ToArray()) w.Close();
            // Needed because ShutdownMode is OnExplicitShutdown, so closing windows alone does not
            // stop the dispatcher.
            application.Shutdown();
        }

    public void Track(Window window)
    {
      windows.Add(window);
      window.Closed += (_, _) =>
      {
        windows.Remove(window);
        if (ReferenceEquals(window, main))
        {
          main = null;
          // Closing the main window ends its data sessions; it tells the kernel only when the
          // surface is not already exiting.
          dataSessions?.CloseAll();
          // Retired main lifecycle belongs to the kernel window facade, not the kernel data bridge.
          if (!exiting) client?.MainWindowClosed();
        }
        // The exit check is deferred to Background priority and repeated, so a window opened in
        // the same dispatcher turn, such as a session started right after the main window closes,
        // keeps the process alive.
        if (windows.Count == 0) application.Dispatcher.BeginInvoke(new Action(() =>
        {
          if (windows.Count == 0) Exit();
        }), DispatcherPriority.Background);
        else UpdateIdleMemoryTrim();
      };
    }

    private void OpenSession(string hostDeviceId)
    {
      // The open time is taken before the window is built and passed to the driver.
      double openedAt = MonoClock.NowMs;
      // The display name falls back to empty when the device is not in the current list.
      string hostName = client.Devices.Devices.FirstOrDefault(device => device.DeviceId == hostDeviceId)?.DisplayName ?? "";
      var settings = client.Settings;
      var about = client.App.About;
      SessionWindow window = new SessionWindow(new LiveSessionDriver(loop, broker, hostDeviceId, client.MediaPreferences, settings.ReadRendererValue, settings.WriteRendererValue, openedAt, Log, this.application.Dispatcher, () => client.Account.Account.PurchaseOpen, () => client.Account.Account.HighFpsTrial),
        hostName,
        settings.ReadRendererValue,
        settings.WriteRendererValue,
        (about.Version, UiPresentation.CandidateBuild(about.CandidateId), "win32"),
        (settings.ReadDiagnostic(DiagnosticSwitch.ConnectionStatsOverlay).Enabled, settings.ReadDiagnostic(DiagnosticSwitch.ConnectionDiagnostics).Enabled),
        onPlans: () => { if (!exiting) { OpenMain(settings: false); main?.OpenPlans(); } });
      // A session window now counts as visible, so any pending trim is cancelled; Track runs
      // before Show so the window is counted from the start.
      idleTrim.Cancel();
      Track(window);
      window.Show(); window.Activate();
    }

      private void OpenMain(bool settings)
      {
        if (exiting) return;
      if (main == null)
      {
            // The view model needs its host at construction, but the window that serves as host
            // can only be built from that view model, so Target is assigned right after.
            DeferredHost mainExternalHost = new();
            MainShellViewModel shell = new MainShellViewModel(client.Services() with { DataSessions = dataSessions, ComputerFacts = ThisComputerInfo.Read }, mainExternalHost);
            shell.PortMappingRequested += (_, hostDeviceId) => OpenPortMapping(hostDeviceId);
            shell.PortMappingPortRequested += (_, request) => OpenPortMapping(request.Item1, request.Item2);
            main = new MainWindow(shell, true);
            // Minimizing the main window may request a trim (only if no session or port-mapping
            // window is open); any other state cancels it.
            mainExternalHost.Target = main; main.StateChanged += (_, _) =>
            {
              if (exiting) return;
              if (main?.WindowState == WindowState.Minimized) UpdateIdleMemoryTrim(); else idleTrim.Cancel();
            };
            Track(main); main.Show();
          }
          // Runs for both a new and an existing main window, restoring it from minimized and
          // bringing it forward.
          if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal; main.Show(); main.Activate();
          if (settings) main.Model.OpenSettings(SettingsSection.General);
      }

      private void OpenPortMapping(string hostDeviceId, int? port = null)
      {
      // portMappingSessions stays null until Run() has completed on the loop.
      if (exiting || portMappingSessions == null) return;
      // Each host device id has at most one port-mapping window; a repeat request restores and
      // focuses it and, if a port is given, opens that port.
      if (portMappings.TryGetValue(hostDeviceId, out PortMappingWindow existing))
      {
        if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
        existing.Activate();
        if (port is { } existingPort)
        {
          existing.Model.OpenPort(existingPort);
        }
        return;
      }

      // Records the account that opened the window; CloseRetiredPortMappings compares later
      // account changes against it.
      portMappingAccount = client.Account.Account.AccountId;
      var window = new PortMappingWindow(
        hostDeviceId,
        () => client.Devices.Devices.FirstOrDefault(device => device.DeviceId == hostDeviceId)?.DisplayName ?? "",
        portMappingSessions,
        client.Settings);
      portMappings[hostDeviceId] = window;
      // This removes the dictionary entry; Track adds its own Closed handler for the window list
      // and exit logic.
      window.Closed += (_, _) => portMappings.Remove(hostDeviceId);
      Track(window);
      window.Show();
      window.Activate();
      window.Start();
      if (port is { } requestedPort)
      {
        window.Model.OpenPort(requestedPort);
      }
      Log("port mapping window opened");
      }

      /// <summary>
      /// Example: with "A" recorded, a SignedIn snapshot for "B" or a SignedOut snapshot closes
      /// every port-mapping window, while SignedIn "A" or any other status leaves them open.
      /// </summary>
      private void CloseRetiredPortMappings(object _, EventArgs _1)
      {
      if (exiting || portMappings.Count == 0) return;
      AccountSnapshot snapshot = client.Account.Account;
      bool signedOut = snapshot.Status == AccountStatus.SignedOut;
      bool changed = snapshot.Status == AccountStatus.SignedIn && snapshot.AccountId != portMappingAccount;
      if (!signedOut && !changed) return;
      // Iterates a copy because each Close removes its entry from portMappings.
      foreach (PortMappingWindow window in portMappings.Values.ToArray()) window.Close();
      }

      private void NotifyConnectionsChanged()
      {
        if (exiting) return;
        // Reapplies the stored display language before the connected notice is refreshed.
        DisplayLanguage.ConfigureStored(client.Settings.ReadRendererValue("prirovia.display-language.v1"));
        connectedNotice.Update(client.ConnectedNotice, client.Notifications.HostedControl);
      }

      private void NotifyHostedControlChanged(object _, EventArgs _1)
      {
        if (!exiting) connectedNotice.Update(client.ConnectedNotice, client.Notifications.HostedControl);
      }

    /// <summary>
    /// Once the client has started, a Background-priority check exits if no window has been opened
    /// by then; a start failure is logged and also exits.
    /// </summary>
    private async Task StartAsync()
    {
      try
      {
        await client.StartAsync();
        application.Dispatcher.BeginInvoke(new Action(() =>
        {
          if (windows.Count == 0) Exit();
        }), DispatcherPriority.Background);
      }
      catch (Exception ex) { Log("surface: ui service unavailable " + ex.Message); Exit(); }
    }

    /// <summary>
    /// Runs on the loop thread. Session requests and link closure are posted to the UI context, and
    /// broker messages it does not handle go to client.Notify. Closed is subscribed before Start,
    /// so the handler is in place when the link starts running.
    /// </summary>
    private int Run()
    {
        client = new UiServiceClient(link, loop, ui, hostDeviceId => ui.Post(_ => OpenSession(hostDeviceId), null), _ => { });
        broker = new SurfaceBrokerClient(new() { Link = link, OnDiagnostic = Log,
          OnOther = (t, m) => client.Notify(t, m) });
        dataSessions = new SurfaceKernelDataSessions(loop, broker, null);
        portMappingSessions = new SurfaceKernelDataSessions(loop, broker, null);
        link.Closed += () =>
        {
          ui.Post(_ =>
          {
            Log("resident link closed: closing the surface");
            Exit();
          }, null);
        };
        link.Start();
        return 0;
      }

    private int CloseLink()
    {
        link.Close();
        return 0;
    }

    /// <summary>
    /// Opens the link on the loop, hands the resident's requests and state changes to the shell,
    /// and runs the application until the shell exits; the link is closed on the way out.
    /// </summary>
    public int RunShell()
    {
        // Blocks until the loop-side setup is done, so client exists before its events are
        // subscribed below.
        loop.Invoke(Run).Wait();
        client.ShowRequested += OpenMain;
        client.QuitRequested += Exit;
        client.ConnectedNoticeChanged += NotifyConnectionsChanged;
        client.Notifications.HostedControlChanged += NotifyHostedControlChanged;
        client.Account.Changed += CloseRetiredPortMappings;
        connectedNotice = new ConnectedNoticePresenter(client, Track);
        // The task is discarded; StartAsync handles its own failures by logging and exiting.
        application.Startup += (_, _) => _ = StartAsync();
        int exit = application.Run();
        // Waits at most two seconds for the link to close, then returns the dispatcher's exit
        // code.
        loop.Invoke(CloseLink).Wait(TimeSpan.FromSeconds(2));
        return exit;
    }
    };

    /// <summary>
    /// The surface child's entry: takes the one-time secret from stdin, opens the pipe the resident
    /// named on the command line and runs the WPF shell over it.
    /// </summary>
    public static int Run(SurfaceArguments.Parsed arguments)
    {
        byte[] secret;
        // The secret is expected as one base64 line; text that is not valid base64 ends the
        // process with exit code 1.
        try { secret = Convert.FromBase64String(Console.In.ReadLine() ?? ""); }
        catch (FormatException) { Log("surface: admission secret unreadable"); return 1; }
        SurfaceChannel channel;
        // The connect blocks for up to 30 seconds, and the finally block zeroes the secret whether
        // the connect succeeds or fails.
        try
        {
            channel = SurfacePipe.ConnectAsync(arguments.PipeName, arguments.ParentProcessId, secret, TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        }
        catch (Exception ex) { Log("surface: resident link unavailable " + ex.Message); return 1; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(secret); }
        // Windows closing on their own never end the process; only Exit's Shutdown does.
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var ui = new DispatcherSynchronizationContext(application.Dispatcher);
        // Installed on the thread that later calls application.Run.
        SynchronizationContext.SetSynchronizationContext(ui);
        var loop = new MediaLoop("prirovia-surface");
        var runner = new SurfaceRunner
        {
            application = application, ui = ui, loop = loop, link = new SurfaceLink(channel, loop),
            idleTrim = new IdleMemoryTrim(SurfaceIdleTrimMs, aggressive: true), portMappings = new(),
        };
        Log("surface: link open to resident pid " + arguments.ParentProcessId);
        return runner.RunShell();
    }

    /// <summary>Quiet time with no session or port-mapping window before the shell compacts its memory.</summary>
    private const double SurfaceIdleTrimMs = 30000;
  }
