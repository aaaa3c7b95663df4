namespace Prirovia.Desktop.Services;

public static partial class UsageDisplayFormatter
{
    [System.Text.RegularExpressions.GeneratedRegex(@"^[¥￥](0|[1-9]\d{0,2}(?:,\d{3}){0,2})\.(\d{2})\z")]
    private static partial System.Text.RegularExpressions.Regex YenAmountRegex();
}
