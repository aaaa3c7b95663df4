using System.Runtime.InteropServices;
using static Prirovia.Desktop.Host.Native.SessionLockEvents;

namespace Prirovia.Desktop.Host.Privacy;

/// <summary>
/// A black topmost window over the whole virtual screen that screen capture leaves out, so the
/// local monitors go dark while the remote picture stays. The window lives on its own thread with
/// its own message loop; outside Windows the screen is unsupported.
/// </summary>
public sealed class WindowsPrivacyScreen : IPrivacyScreenSurface
{
    private const int WmClose = 0x10, WsPopup = unchecked((int)0x80000000), WsVisible = 0x10000000;
    private const int WsExTopmost = 0x8, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;
    private const uint ExcludeFromCapture = 0x11;
    private readonly object gate = new();
    private WndProc? procedure;
    private Thread? thread;
    private nint window;

    public Task<string> Show()
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult("unsupported");
        lock (gate)
        {
            if (window != 0) return Task.FromResult("on");
            var shown = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            thread = new Thread(() => Run(shown)) { IsBackground = true, Name = "prirovia-host-privacy-screen" };
            thread.Start();
            return shown.Task;
        }
    }

    public Task Hide()
    {
        Thread? running;
        lock (gate)
        {
            running = thread;
            thread = null;
            if (window != 0) PostMessageW(window, WmClose, 0, 0);
        }
        // The window is destroyed on its own thread; the wait for it happens off the caller's loop.
        return running is null ? Task.CompletedTask : Task.Run(() => running.Join(TimeSpan.FromSeconds(2)));
    }

    private void Run(TaskCompletionSource<string> shown)
    {
        // The delegate is kept in a field so native code never calls a collected function pointer.
        procedure = Procedure;
        var className = "PriroviaHostPrivacyScreen." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var wc = new WndClassEx
        {
            Size = Marshal.SizeOf<WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(procedure),
            Instance = GetModuleHandleW(null),
            Background = GetStockObject(4), // BLACK_BRUSH
            ClassName = className,
        };
        nint created = 0;
        try
        {
            if (RegisterClassExW(ref wc) == 0) { shown.TrySetResult("failed"); return; }
            created = CreateWindowExW(WsExTopmost | WsExToolWindow | WsExNoActivate, className, "", WsPopup | WsVisible,
                GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79), 0, 0, wc.Instance, 0);
            // Without capture exclusion the remote picture would be black too, so that is a failure.
            if (created == 0 || !SetWindowDisplayAffinity(created, ExcludeFromCapture))
            {
                if (created != 0) DestroyWindow(created);
                shown.TrySetResult("failed");
                return;
            }
            lock (gate) window = created;
            shown.TrySetResult("on");
            while (GetMessageW(out Msg message, 0, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
            DestroyWindow(created);
        }
        catch
        {
            shown.TrySetResult("failed");
        }
        finally
        {
            lock (gate) if (window == created) window = 0;
            UnregisterClassW(className, wc.Instance);
        }
    }

    private nint Procedure(nint hwnd, int message, nint wParam, nint lParam)
    {
        if (message == WmClose)
        {
            PostQuitMessage(0);
            return 0;
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int index);
}
