namespace Prirovia.Desktop.Services;

public static partial class RuntimeAuthKernel
{
    [System.Text.RegularExpressions.GeneratedRegex("auth|session|token|login|unauthori[sz]ed|recovery")]
    private static partial System.Text.RegularExpressions.Regex AuthErrorKeywordRegex();
}
