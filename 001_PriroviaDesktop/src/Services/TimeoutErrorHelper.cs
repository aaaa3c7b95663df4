using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Services;

public static partial class TimeoutErrorHelper
{
    [GeneratedRegex("network|timeout|unreachable|offline|fetch")]
    private static partial Regex NetworkErrorRegex();
}
