/*
 * Puts an icon in the Windows notification area and drives it from the tray window's procedure. A
 * left click on the icon sends CommandOpen to onCommand, and a right click opens a popup menu
 * whose chosen id goes to the same callback. Exit, Post, SetHosted, ShowBalloon and
 * LanguageChanged only post private messages to that window, and Procedure acts on them on the
 * thread that pumps it. The state they share is the window handle, the volatile hosted flag and
 * the pending balloon pair. WithDot and PaintDot build the hosted variant of the icon by drawing
 * an anti-aliased dot into a copy of its pixels.
 */
using System.Runtime.InteropServices;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.App.Resident;

// Notification-area icon with an open/settings/quit menu, driven by messages
// posted to the tray window.
internal static unsafe partial class ResidentTray
{
    public const int CommandOpen = 1, CommandSettings = 2, CommandQuit = 3, CommandDisconnect = 4;
    public const uint HostedDot = 0xE5484D; // state colour
    /// <summary>
    /// The private messages start at WM_APP, so they cannot collide with system messages. Procedure
    /// treats TrayMessage as the icon's mouse callback.
    /// </summary>
    const uint WmApp = 0x8000, TrayMessage = WmApp + 1, WmDestroy = 2, WmClose = 0x0010,
        WmCommandPosted = WmApp + 2, WmLanguageChanged = WmApp + 3, WmHostedChanged = WmApp + 4,
        WmBalloon = WmApp + 5;
    /// <summary>
    /// window stays 0 until the tray window exists, and every poster checks it, so calls made
    /// before then are dropped.
    /// </summary>
    static nint window, icon, hostedIcon;
    static uint taskbarCreated;
    static Action<int>? onCommand;
    /// <summary>
    /// hosted and balloon are written by callers on other threads and read in Procedure on the tray
    /// thread.
    /// </summary>
    static volatile bool hosted;
    /// <summary>
    /// Stored as one array so the tray thread sees the title and the text as a pair. It is cleared
    /// once shown.
    /// </summary>
    static volatile string[]? balloon; // [title, text]
    const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04,
        NifInfo = 0x10, NiifUser = 0x04, WmLButtonUp = 0x0202, WmRButtonUp = 0x0205;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll")]
    static extern nint CreateWindowExW(uint exStyle, char* className, char* name, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")]
    static extern uint RegisterWindowMessageW(char* name);
    [DllImport("user32.dll")] static extern nint DefWindowProcW(nint hwnd, uint message, nint w, nint l);
    [DllImport("user32.dll")]
    static extern int GetMessageW(Message* message, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern int TranslateMessage(Message* message);
    [DllImport("user32.dll")] static extern nint DispatchMessageW(Message* message);
    [DllImport("user32.dll")] static extern int PostMessageW(nint hwnd, uint message, nint w, nint l);
    [DllImport("user32.dll")] static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")]
    static extern nint LoadIconW(nint instance, char* name);
    [DllImport("user32.dll")]
    static extern nint CreateIconFromResourceEx(byte* data, uint size, int icon, uint version,
        int width, int height, uint flags);
    [DllImport("user32.dll")] static extern int DestroyIcon(nint icon);
    [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] static extern uint GetDpiForSystem();
    [DllImport("shell32.dll")]
    static extern int Shell_NotifyIconW(uint message, NotifyIconData* data);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll")]
    static extern int AppendMenuW(nint menu, uint flags, nint id, char* text);
    [DllImport("user32.dll")] static extern int DestroyMenu(nint menu);
    [DllImport("user32.dll")] static extern int GetCursorPos(Point* point);
    [DllImport("user32.dll")] static extern int SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] static extern int GetIconInfo(nint icon, IconInfo* info);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(IconInfo* info);
    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")]
    static extern int GetObjectW(nint handle, int size, void* buffer);
    [DllImport("gdi32.dll")]
    static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, void* bits,
        BitmapInfoHeader* info, uint usage);
    [DllImport("gdi32.dll")]
    static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, void* bits);
    [DllImport("gdi32.dll")] static extern int DeleteObject(nint handle);
    [DllImport("user32.dll")]
    static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

    /// <summary>
    /// Mirrors the shell's NOTIFYICONDATAW layout. Size is filled with sizeof so Shell_NotifyIconW
    /// can tell which fields are present.
    /// </summary>
    struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id, Flags, CallbackMessage;
        public nint Icon;
        public fixed char Tip[128];
        public uint State, StateMask;
        public fixed char Info[256];
        public uint Version;
        public fixed char InfoTitle[64];
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    struct Message
    {
        public nint Window;
        public uint Id;
        public nint W, L;
        public uint Time;
        public int X, Y;
        public uint Private;
    }
    struct Point { public int X, Y; }
    /// <summary>
    /// Icon is a Win32 BOOL: 1 marks an icon rather than a cursor, and WithDot fills it that way.
    /// </summary>
    struct IconInfo { public int Icon; public uint HotspotX, HotspotY; public nint Mask, Color; }
    /// <summary>
    /// BITMAP layout, which GetObjectW fills to give the colour bitmap's width and height.
    /// </summary>
    struct BitmapHeader
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, BitsPixel; public nint Bits;
    }
    struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
        public fixed uint Colors[4];
    }

    public static string Tooltip => UiL10n.Text("tray.name");
    public static string HostedTooltip => UiL10n.Text("tray.name") + " · " + UiL10n.Text("tray.hosted");
    // an entry with null text is a separator
    public static (int Id, string? Text)[] Menu => MenuFor(false);
    /// <summary>
    /// The hosted menu adds Disconnect between two separators. Ids equal the Command constants and
    /// reach onCommand unchanged.
    /// </summary>
    public static (int Id, string? Text)[] MenuFor(bool hosted)
    {
        if (!hosted)
            return [(CommandOpen, UiL10n.Text("tray.open")), (CommandSettings, UiL10n.Text("tray.settings")),
                (0, null), (CommandQuit, UiL10n.Text("updates.quit"))];
        return [(CommandOpen, UiL10n.Text("tray.open")), (CommandSettings, UiL10n.Text("tray.settings")),
            (0, null), (CommandDisconnect, UiL10n.Text("host.disconnect")), (0, null), (CommandQuit, UiL10n.Text("updates.quit"))];
    }
    /// <summary>
    /// Only posts, so the icon and its tooltip text are rebuilt on the tray thread.
    /// </summary>
    static void LanguageChanged(object? sender, EventArgs args)
    {
        if (window != 0) PostMessageW(window, WmLanguageChanged, 0, 0);
    }
    // A copy of the icon with a dot in the state colour over the bottom-right corner: the source icon stays intact.
    static nint WithDot(nint source)
    {
        IconInfo info;
        // GetIconInfo hands back new colour and mask bitmaps, which the outer finally deletes.
        // Every failure path returns source, so the caller gets either a new icon or the same
        // handle it passed in.
        if (source == 0 || GetIconInfo(source, &info) == 0) return source;
        try
        {
            if (info.Color == 0) return source; // monochrome icon: keep the plain icon
            BitmapHeader header;
            if (GetObjectW(info.Color, sizeof(BitmapHeader), &header) == 0 ||
                header.Width <= 0 || header.Height <= 0) return source;
            int width = header.Width, height = header.Height;
            var pixels = new uint[width * height];
            // The negative height asks for a top-down 32-bit read, so row 0 is the top row and
            // PaintDot's y * width + x indexing lands the dot in the bottom-right corner.
            var bitmap = new BitmapInfoHeader
            {
                Size = (uint)sizeof(BitmapInfoHeader), Width = width, Height = -height,
                Planes = 1, BitCount = 32,
            };
            var dc = GetDC(0);
            try
            {
                // Any line count other than height means a partial read, so the plain icon is
                // kept.
                fixed (uint* bits = pixels)
                    if (GetDIBits(dc, info.Color, 0, (uint)height, bits, &bitmap,
                        0) != height) return source;
            }
            finally { ReleaseDC(0, dc); }
            // Some icons carry colour with every alpha byte at zero and use only the AND mask for
            // shape. Their alpha is rebuilt from that mask, otherwise the 32-bit bitmap built below
            // would come out fully transparent.
            if (!pixels.Any(pixel => (pixel >> 24) != 0))
            {
                var shape = new uint[width * height];
                var maskInfo = new BitmapInfoHeader
                {
                    Size = (uint)sizeof(BitmapInfoHeader), Width = width, Height = -height,
                    Planes = 1, BitCount = 32,
                };
                var maskDc = GetDC(0);
                try
                {
                    fixed (uint* bits = shape)
                        if (info.Mask == 0 || GetDIBits(maskDc, info.Mask, 0, (uint)height, bits, &maskInfo,
                            0) != height) return source;
                }
                finally { ReleaseDC(0, maskDc); }
                // a set AND bit is transparent, a clear one is opaque legacy BGRA colour
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = (shape[i] & 0x00FF_FFFFu) != 0 ? 0u : pixels[i] | 0xFF00_0000u;
            }
            // From here on pixels holds straight (non-premultiplied) alpha, whether the alpha came
            // from the icon or was rebuilt from the mask.
            PaintDot(pixels, width, height);
            nint color;
            fixed (uint* bits = pixels) color = CreateBitmap(width, height, 1, 32, bits);
            var mask = CreateBitmap(width, height, 1, 1, null); // 1 bpp, all 0 = every pixel opaque
            try
            {
                if (color == 0 || mask == 0) return source;
                // CreateIconIndirect copies the bitmaps, which is why both are deleted in the
                // finally below even on success.
                IconInfo replacement = new() { Icon = 1, Mask = mask, Color = color };
                var replaced = CreateIconIndirect(&replacement);
                return replaced != 0 ? replaced : source;
            }
            finally
            {
                if (color != 0) DeleteObject(color);
                if (mask != 0) DeleteObject(mask);
            }
        }
        finally
        {
            if (info.Color != 0) DeleteObject(info.Color);
            if (info.Mask != 0) DeleteObject(info.Mask);
        }
    }

    // Source-over anti-aliased disc; coverage radius = dot radius + 0.5 keeps the border 1px wide everywhere.
    internal static void PaintDot(uint[] pixels, int width, int height)
    {
        // For a 32x32 icon the radius is 7.04 and the centre is 24.96, so both loops start at
        // floor(16.92) = 16. For 8x8, 8 * 0.22 = 1.76 is raised to the 2.5 minimum.
        var radius = Math.Max(2.5, Math.Min(width, height) * 0.22);
        var centerX = width - radius;
        var centerY = height - radius;
        for (var y = Math.Max(0, (int)Math.Floor(centerY - radius - 1)); y < height; y++)
            for (var x = Math.Max(0, (int)Math.Floor(centerX - radius - 1)); x < width; x++)
            {
                var distance = Math.Sqrt((x + .5 - centerX) * (x + .5 - centerX) +
                                         (y + .5 - centerY) * (y + .5 - centerY));
                // A pixel whose centre lies within radius - 0.5 of the dot's centre is fully
                // covered. One at radius + 0.5 or beyond is untouched, and pixels between get
                // partial cover.
                var cover = Math.Clamp(radius + .5 - distance, 0.0, 1.0);
                // Skipping zero cover also guarantees alpha > 0, so Channel never divides by zero,
                // even over fully transparent pixels.
                if (cover <= 0) continue;
                var index = y * width + x;
                var pixel = pixels[index];
                var sourceAlpha = (pixel >> 24) / 255.0;
                // Source-over: with cover 0.5 over a transparent pixel, alpha is 0.5 and each
                // channel is exactly the dot colour. Over an opaque pixel, alpha is 1 and each
                // channel is a half-and-half blend.
                var alpha = cover + sourceAlpha * (1 - cover);
                uint Channel(int shift)
                {
                    var source = ((HostedDot >> shift) & 0xFF) / 255.0;
                    var under = ((pixel >> shift) & 0xFF) / 255.0;
                    return (uint)Math.Round(Math.Clamp(
                        (source * cover + under * sourceAlpha * (1 - cover)) / alpha, 0.0, 1.0) * 255.0);
                }
                // The same shifts read HostedDot and the pixel, so the dot colour is taken in the
                // pixel's own 0xAARRGGBB order.
                pixels[index] = (uint)Math.Round(alpha * 255.0) << 24 | Channel(16) << 16
                    | Channel(8) << 8 | Channel(0);
            }
    }
    /// <summary>
    /// WM_CLOSE falls through to DefWindowProcW, which destroys the window. The WmDestroy branch
    /// then removes the icon and ends the message loop.
    /// </summary>
    public static void Exit()
    {
        if (window != 0) PostMessageW(window, WmClose, 0, 0);
    }
    /// <summary>
    /// The command travels in wParam and comes back as (int)w in Procedure, so onCommand runs on
    /// the tray thread.
    /// </summary>
    public static void Post(int command)
    {
        if (window != 0) PostMessageW(window, WmCommandPosted, command, 0);
    }
    public static bool Hosted => hosted;
    public static void SetHosted(bool value)
    {
        // An unchanged value returns early, so no refresh message is posted.
        if (hosted == value) return;
        hosted = value;
        // the tray window refreshes the icon on its own thread
        if (window != 0) PostMessageW(window, WmHostedChanged, 0, 0);
    }
    public static void ShowBalloon(string title, string text)
    {
        // A second call before the window handles the first overwrites the pair. Only the first
        // message then finds it, and the second sees null and shows nothing.
        balloon = [title, text];
        if (window != 0) PostMessageW(window, WmBalloon, 0, 0);
    }

    // window procedure, called from native code
    [UnmanagedCallersOnly]
    static nint Procedure(nint hwnd, uint message, nint w, nint l)
    {
        try
        {
            if (message == TrayMessage)
            {
                // The low word of lParam carries the mouse message for the icon.
                var action = (uint)(l & 0xffff);
                if (action == WmLButtonUp) onCommand?.Invoke(CommandOpen);
                else if (action == WmRButtonUp) ShowMenu(hwnd);
                return 0;
            }
            if (message == WmLanguageChanged || message == WmHostedChanged)
            {
                // Language and hosted changes both re-send the icon with NimModify, so the tooltip
                // and the dot follow the current state.
                AddIcon(NimModify);
                return 0;
            }
            if (message == WmBalloon)
            {
                // The pattern matches only a two-element array. Clearing it before Balloon means a
                // repeated message shows nothing.
                if (balloon is [var title, var text]) { balloon = null; Balloon(title!, text!); }
                return 0;
            }
            if (message == WmCommandPosted)
            {
                onCommand?.Invoke((int)w);
                return 0;
            }
            // Re-adds the icon with NimAdd. The nonzero check keeps message 0 from matching when
            // no id was registered.
            if (message == taskbarCreated && taskbarCreated != 0)
            {
                AddIcon(NimAdd);
                return 0;
            }
            if (message == WmDestroy)
            {
                // Window plus Id 1 identify the icon to remove. PostQuitMessage then makes
                // GetMessageW return 0 so the loop ends.
                NotifyIconData data = new() { Size = (uint)sizeof(NotifyIconData), Window = hwnd, Id = 1 };
                Shell_NotifyIconW(NimDelete, &data);
                PostQuitMessage(0);
                return 0;
            }
        }
        catch
        {
            // never let managed callback failures unwind across the native message loop
        }
        // Unhandled messages, and any branch that threw, get default processing.
        return DefWindowProcW(hwnd, message, w, l);
    }

    static void ShowMenu(nint hwnd)
    {
        var menu = CreatePopupMenu();
        foreach (var (id, text) in MenuFor(hosted))
        {
            // 0x0800 is MF_SEPARATOR, used for the null-text entries whose id is 0.
            if (text is null) AppendMenuW(menu, 0x0800, 0, null);
            else fixed (char* label = text) AppendMenuW(menu, 0, id, label);
        }
        Point point;
        GetCursorPos(&point);
        // The window must be in the foreground, or the menu would not close when the user clicks
        // elsewhere.
        SetForegroundWindow(hwnd);
        // 0x0102 combines TPM_RETURNCMD and TPM_RIGHTBUTTON: the chosen id is returned instead of
        // being posted, and 0 means the menu was dismissed.
        var selected = TrackPopupMenu(menu, 0x0102, point.X, point.Y, 0, hwnd, 0);
        DestroyMenu(menu);
        // The menu is destroyed before the callback runs, and a dismissed menu (0) invokes
        // nothing.
        if (selected != 0) onCommand?.Invoke(selected);
    }
}
