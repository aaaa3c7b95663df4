using System.Runtime.InteropServices;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.App.Resident;

// The tray's hidden window, its message loop and the notification-area icon itself.
internal static unsafe partial class ResidentTray
{
    const uint IdiApplication = 32512;

    internal struct WindowClass
    {
        public uint Size, Style;
        public delegate* unmanaged<nint, uint, nint, nint, nint> Procedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public char* MenuName, ClassName;
        public nint SmallIcon;
    }

    [DllImport("user32.dll")] internal static extern ushort RegisterClassExW(WindowClass* windowClass);

    /// <summary>
    /// Creates the tray window and icon, calls ready once the icon is up, and pumps messages on the
    /// calling thread until <see cref="Exit"/> closes the window. The exit code is the quit message's.
    /// </summary>
    public static int Run(Action<int> command, Action ready)
    {
        onCommand = command;
        var instance = GetModuleHandleW(null);
        fixed (char* className = "PriroviaResidentTray")
        fixed (char* message = "TaskbarCreated")
        {
            WindowClass windowClass = new() { Size = (uint)sizeof(WindowClass), Procedure = &Procedure, Instance = instance, ClassName = className };
            RegisterClassExW(&windowClass);
            // A hidden top-level window rather than a message-only one: only top-level windows get
            // the TaskbarCreated broadcast after Explorer restarts.
            window = CreateWindowExW(0, className, className, 0, 0, 0, 0, 0, 0, 0, instance, 0);
            taskbarCreated = RegisterWindowMessageW(message);
        }
        if (window == 0) return Marshal.GetLastPInvokeError();
        // The executable's own icon; a build without one shows the system application icon.
        icon = LoadIconW(instance, (char*)IdiApplication);
        if (icon == 0) icon = LoadIconW(0, (char*)IdiApplication);
        hostedIcon = WithDot(icon);
        DisplayLanguage.Changed += LanguageChanged;
        AddIcon(NimAdd);
        ready();
        Message next;
        while (GetMessageW(&next, 0, 0, 0) > 0)
        {
            TranslateMessage(&next);
            DispatchMessageW(&next);
        }
        DisplayLanguage.Changed -= LanguageChanged;
        window = 0;
        onCommand = null;
        // WithDot hands back the source itself when it could not paint the dot.
        if (hostedIcon != icon) DestroyIcon(hostedIcon);
        return (int)next.W;
    }

    /// <summary>Adds or refreshes the icon with the tooltip and icon of the current hosted state.</summary>
    static void AddIcon(uint message)
    {
        NotifyIconData data = new()
        {
            Size = (uint)sizeof(NotifyIconData), Window = window, Id = 1, Flags = NifMessage | NifIcon | NifTip,
            CallbackMessage = TrayMessage, Icon = hosted ? hostedIcon : icon,
        };
        Copy(hosted ? HostedTooltip : Tooltip, data.Tip, 128);
        Shell_NotifyIconW(message, &data);
    }

    /// <summary>Shows one notice balloon from the tray icon.</summary>
    static void Balloon(string title, string text)
    {
        NotifyIconData data = new()
        {
            Size = (uint)sizeof(NotifyIconData), Window = window, Id = 1, Flags = NifInfo, InfoFlags = NiifUser, BalloonIcon = icon,
        };
        Copy(text, data.Info, 256);
        Copy(title, data.InfoTitle, 64);
        Shell_NotifyIconW(NimModify, &data);
    }

    // Copies at most capacity - 1 characters, so the fixed buffer always stays terminated.
    static void Copy(string text, char* target, int capacity)
    {
        var length = Math.Min(text.Length, capacity - 1);
        text.AsSpan(0, length).CopyTo(new Span<char>(target, capacity));
        target[length] = '\0';
    }
}
