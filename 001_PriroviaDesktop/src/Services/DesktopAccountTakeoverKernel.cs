namespace Prirovia.Desktop.Services;

public static partial class DesktopAccountTakeoverKernel
{
    [System.Text.RegularExpressions.GeneratedRegex(
        @"desktop-kernel-(remote-session-limit|remote-session-takeover|remote-account-takeover|remote-taken-over|takeover-rate-limited|remote-account-limit|terminal-in-use|host-busy)(?::([A-Za-z0-9_-]{1,1400}))?(?![A-Za-z0-9_-])")]
    private static partial System.Text.RegularExpressions.Regex DesktopKernelCodeRegex();
}
