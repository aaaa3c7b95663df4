namespace Prirovia.Desktop.Session;

internal static class KernelSafe
{
    // Largest integer a double holds exactly.
    public const long MaxInteger = (1L << 53) - 1;
}

public enum RelayCredentialRefreshResult
{
    Refreshed,
    Failed,
    Stopped
}
