using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Prirovia.Desktop.App.Resident;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.App.Ui;

/// <summary>
/// The native child window the remote picture is presented into. Mouse input over it is handed on
/// raw, in the child's own pixels, and the host's cursor shape is shown while the pointer is over it.
/// </summary>
public sealed unsafe partial class VideoSurface : HwndHost
{
    const uint WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000, WmSetCursor = 0x0020,
        WmMouseFirst = 0x0200, WmMouseLast = 0x020E, WmCaptureChanged = 0x0215, WmLButtonDown = 0x0201, WmRButtonDown = 0x0204,
        WmMButtonDown = 0x0207, WmLButtonUp = 0x0202, WmRButtonUp = 0x0205, WmMButtonUp = 0x0208, WmMouseWheel = 0x020A;
    const int IdcArrow = 32512;
    /// <summary>
    /// The class is registered once per process and shared by every surface.
    /// </summary>
    static ushort windowClass;
    nint cursor;
    bool ownedCursor;

    /// <summary>Each pointer message: the message id, x and y in the child's pixels, the wheel delta
    /// and the child's size.</summary>
    public event Action<uint, int, int, int, int, int>? PointerInput;

    /// <summary>The child window's handle; zero until the surface is shown.</summary>
    public nint Window => Handle;

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        // The pinned name must outlive both RegisterClassExW and CreateWindowExW.
        fixed (char* name = "PriroviaVideoSurface")
        {
            if (windowClass == 0)
            {
                // The class procedure is the system default; the host subclasses each child for its messages.
                var defaultProcedure = (delegate* unmanaged<nint, uint, nint, nint, nint>)NativeLibrary.GetExport(NativeLibrary.Load("user32.dll"), "DefWindowProcW");
                ResidentTray.WindowClass definition = new() { Size = (uint)sizeof(ResidentTray.WindowClass), Procedure = defaultProcedure, Instance = GetModuleHandleW(null), ClassName = name };
                windowClass = ResidentTray.RegisterClassExW(&definition);
            }
            // The one-pixel size is a placeholder; HwndHost sizes the child with layout.
            var hwnd = CreateWindowExW(0, name, null, WsChild | WsVisible | WsClipChildren, 0, 0, 1, 1, parent.Handle, 0, GetModuleHandleW(null), 0);
            return new HandleRef(this, hwnd);
        }
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
        // Clearing after destroying the window frees any cursor this surface created.
        SetRemoteCursor(null);
    }

    protected override nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        var id = (uint)message;
        // The low word of lParam is the hit-test code. A value of 1 is the client area, so borders
        // keep their default cursor.
        if (id == WmSetCursor && (lParam & 0xFFFF) == 1)
        {
            // A zero handle that is not owned means the local arrow. A zero owned handle means
            // hidden, since SetCursor(0) shows none.
            SetCursor(cursor == 0 && !ownedCursor ? LoadCursorW(0, IdcArrow) : cursor);
            handled = true;
            return 1;
        }
        // WM_CAPTURECHANGED goes out through the same event. Its lParam is a window handle, not a
        // position.
        if (id is >= WmMouseFirst and <= WmMouseLast or WmCaptureChanged)
        {
            // Presses hold the pointer so a drag that leaves the picture still ends here.
            if (id is WmLButtonDown or WmRButtonDown or WmMButtonDown) { SetCapture(hwnd); SetFocus(GetParent(hwnd)); }
            if (id is WmLButtonUp or WmRButtonUp or WmMButtonUp) ReleaseCapture();
            // The casts to short sign-extend, so positions left of or above the child come out
            // negative during capture.
            int x = (short)(lParam & 0xFFFF), y = (short)((lParam >> 16) & 0xFFFF), wheel = 0;
            if (id == WmMouseWheel)
            {
                // Wheel positions come in screen pixels.
                wheel = (short)((wParam >> 16) & 0xFFFF);
                var point = new NativePoint { X = x, Y = y };
                ScreenToClient(hwnd, &point);
                (x, y) = (point.X, point.Y);
            }
            GetClientRect(hwnd, out var client);
            PointerInput?.Invoke(id, x, y, wheel, client.Right, client.Bottom);
        }
        // Messages are always passed on; this handler never marks them handled.
        return base.WndProc(hwnd, message, wParam, lParam, ref handled);
    }

    /// <summary>The host's cursor over the picture: null shows the local arrow, a hidden cursor shows none.</summary>
    public void SetRemoteCursor(KernelCursorSnapshot? value)
    {
        // Only cursors this surface created are destroyed. The shared system arrow never is.
        var previous = ownedCursor ? cursor : 0;
        (cursor, ownedCursor) = value switch
        {
            null => (0, false),
            { IsHidden: true } => (0, true),
            { Shape: { } shape } => (Create(shape), true),
            _ => (LoadCursorW(0, IdcArrow), false),
        };
        if (previous != 0) DestroyIcon(previous);
        // The new cursor shows at once when the pointer is over the surface. Otherwise the next
        // WM_SETCURSOR applies it.
        if (IsMouseOver) SetCursor(cursor == 0 && !ownedCursor ? LoadCursorW(0, IdcArrow) : cursor);
    }

    /// <summary>A cursor from the host's PNG; one that cannot be decoded falls back to no cursor.</summary>
    static nint Create(KernelCursorShape shape)
    {
        try
        {
            // OnLoad decodes everything immediately, so the stream is not read afterwards.
            var frame = BitmapDecoder.Create(new MemoryStream(shape.Png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // The frame is converted to Bgra32 to match the 32-bit colour bitmap below.
            var bitmap = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight;
            var pixels = new byte[width * height * 4];
            bitmap.CopyPixels(pixels, width * 4, 0);
            fixed (byte* bits = pixels)
            {
                var color = CreateBitmap(width, height, 1, 32, bits);
                var mask = CreateBitmap(width, height, 1, 1, null);
                try
                {
                    // Icon = 0 makes this a cursor, so the hotspot is used.
                    IconInfo info = new() { Icon = 0, HotspotX = (uint)shape.HotspotX, HotspotY = (uint)shape.HotspotY, Mask = mask, Color = color };
                    return CreateIconIndirect(&info);
                }
                finally { DeleteObject(color); DeleteObject(mask); }
            }
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or IOException or ArgumentException) { return 0; }
    }

    struct IconInfo { public int Icon; public uint HotspotX, HotspotY; public nint Mask, Color; }
    struct NativePoint { public int X, Y; }

    [LibraryImport("user32.dll")] private static partial nint CreateWindowExW(uint exStyle, char* className, char* name, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [LibraryImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool DestroyWindow(nint hwnd);
    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial nint GetModuleHandleW(string? name);
    [LibraryImport("user32.dll")] private static partial nint SetCursor(nint cursor);
    [LibraryImport("user32.dll")] private static partial nint LoadCursorW(nint instance, nint name);
    [LibraryImport("user32.dll")] private static partial nint SetCapture(nint hwnd);
    [LibraryImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool ReleaseCapture();
    [LibraryImport("user32.dll")] private static partial nint SetFocus(nint hwnd);
    [LibraryImport("user32.dll")] private static partial nint GetParent(nint hwnd);
    [LibraryImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool ScreenToClient(nint hwnd, NativePoint* point);
    [LibraryImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool GetClientRect(nint hwnd, out Monitors.Rect rect);
    [LibraryImport("user32.dll")] private static partial nint CreateIconIndirect(IconInfo* info);
    [LibraryImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool DestroyIcon(nint icon);
    [LibraryImport("gdi32.dll")] private static partial nint CreateBitmap(int width, int height, uint planes, uint bitCount, void* bits);
    [LibraryImport("gdi32.dll")][return: MarshalAs(UnmanagedType.Bool)] private static partial bool DeleteObject(nint handle);
}
