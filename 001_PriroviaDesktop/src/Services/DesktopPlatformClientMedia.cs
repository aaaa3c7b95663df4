namespace Prirovia.Desktop.Services;

public static partial class DesktopPlatformClientMedia
{
    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{2}H[12]\z")]
    private static partial System.Text.RegularExpressions.Regex DigitsHalfCodeRegex();
}
