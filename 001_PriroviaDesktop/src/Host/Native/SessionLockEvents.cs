/*
 * Runs a background thread that owns a hidden message-only window registered for session
 * notifications in this session. It reports lock as true and unlock as false to the changed
 * callback, always routed through the caller's post action. The constructor blocks until setup
 * finishes or five seconds pass, and Registered shows whether registration succeeded. Dispose
 * posts a close message that ends the message loop, and that same thread then unregisters and
 * destroys what it created.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Prirovia.Desktop.Host.Native;

public sealed class SessionLockEvents : IDisposable
{
    private const int WmWtsSessionChange = 0x2B1, WmClose = 0x10, WtsSessionLock = 0x7, WtsSessionUnlock = 0x8, NotifyForThisSession = 0;
    private readonly Action<Action> post;
    private readonly Action<bool> changed;
    private readonly Thread thread;
    private readonly ManualResetEventSlim ready = new();
    private nint window;
    private WndProc? procedure;
    private volatile bool disposed;

    public bool Registered { get; private set; }

    public SessionLockEvents(Action<Action> post, Action<bool> changed)
    {
        this.post = post;
        this.changed = changed;
        thread = new Thread(Run) { IsBackground = true, Name = "prirovia-host-session-events" };
        thread.Start();
        // The wait can end early because Run signals ready in a finally block, even when class or
        // window creation fails.
        ready.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Turns a session-change code into a lock state, and every other code gives null and is
    /// ignored.
    /// </summary>
    public static bool? Map(int code) => code switch
    {
        WtsSessionLock => true,
        WtsSessionUnlock => false,
        _ => null,
    };

    private void Run()
    {
        // Holding the delegate in a field keeps it from being garbage collected while native code
        // still calls the function pointer made from it.
        procedure = Procedure;
        // Putting the process id in the class name keeps it distinct from the same class
        // registered by another process.
        string className = "PriroviaHostSessionEvents." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var wc = new WndClassEx
        {
            Size = Marshal.SizeOf<WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(procedure),
            Instance = GetModuleHandleW(null),
            ClassName = className,
        };
        try
        {
            if (RegisterClassExW(ref wc) == 0)
                return;
            // HwndMessage makes this a message-only window, which receives messages but is never
            // shown.
            window = CreateWindowExW(0, className, "", 0, 0, 0, 0, 0, HwndMessage, nint.Zero, wc.Instance, nint.Zero);
            if (window == nint.Zero)
                return;
            Registered = WTSRegisterSessionNotification(window, NotifyForThisSession);
        }
        finally
        {
            ready.Set();
        }
        // GetMessageW returns 0 after WM_QUIT and -1 on error, and either result ends the loop.
        while (!disposed && GetMessageW(out Msg message, nint.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessageW(ref message);
        }
        // Cleanup runs here because a window can only be destroyed by the thread that created it.
        if (Registered)
            WTSUnRegisterSessionNotification(window);
        if (window != nint.Zero)
            DestroyWindow(window);
        UnregisterClassW(className, wc.Instance);
    }

    private nint Procedure(nint hwnd, int message, nint wParam, nint lParam)
    {
        // Events that arrive after disposal are dropped instead of reaching changed.
        if (message == WmWtsSessionChange && Map(wParam.ToInt32()) is { } locked && !disposed)
            post(() => changed(locked));
        // WM_CLOSE is answered with a quit message instead of default handling, so the window is
        // destroyed after the loop ends.
        if (message == WmClose)
        {
            PostQuitMessage(0);
            return nint.Zero;
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        if (window != nint.Zero)
            PostMessageW(window, WmClose, nint.Zero, nint.Zero);
        // If setup failed, window is zero and the thread has already returned, so Join returns at
        // once; otherwise it waits up to two seconds for the loop to exit.
        thread.Join(TimeSpan.FromSeconds(2));
    }

    private static readonly nint HwndMessage = new(-3);
    internal delegate nint WndProc(nint hwnd, int message, nint wParam, nint lParam);

    /// <summary>
    /// Field order follows the native WNDCLASSEXW structure, with the strings marshalled as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WndClassEx
    {
        public int Size, Style;
        public nint WndProc;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public nint SmallIcon;
    }
    internal struct Msg { public nint Window; public int Message; public nint WParam, LParam; public int Time, X, Y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern ushort RegisterClassExW(ref WndClassEx windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool UnregisterClassW(string name, nint instance);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern nint CreateWindowExW(int exStyle, string className, string name, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] internal static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] internal static extern nint DefWindowProcW(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] internal static extern int GetMessageW(out Msg message, nint window, uint min, uint max);
    [DllImport("user32.dll")] internal static extern bool TranslateMessage(ref Msg message);
    [DllImport("user32.dll")] internal static extern nint DispatchMessageW(ref Msg message);
    [DllImport("user32.dll")] internal static extern bool PostMessageW(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] internal static extern void PostQuitMessage(int code);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandleW(string? name);
    [DllImport("wtsapi32.dll")] private static extern bool WTSRegisterSessionNotification(nint window, int flags);
    [DllImport("wtsapi32.dll")] private static extern bool WTSUnRegisterSessionNotification(nint window);
}
