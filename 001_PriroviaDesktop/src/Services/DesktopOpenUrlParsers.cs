namespace Prirovia.Desktop.Services;

public static partial class DesktopOpenUrlParsers
{
    [System.Text.RegularExpressions.GeneratedRegex(@"^¥([^/]+)(/.+)\z")]
    private static partial System.Text.RegularExpressions.Regex YenPathRegex();

    [System.Text.RegularExpressions.GeneratedRegex(@"^prirovia://qr-login\?v=1&id=(qrl_[A-Za-z0-9_-]{43})\z")]
    private static partial System.Text.RegularExpressions.Regex QrLoginUrlRegex();
}
