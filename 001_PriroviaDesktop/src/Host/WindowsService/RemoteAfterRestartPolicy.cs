/*
 * The renewal window works out to 30 × 86,400,000, which is 2,592,000,000 milliseconds.
 */
namespace Prirovia.Desktop.Host.WindowsService;

public static class RemoteAfterRestartPolicy
{
    // Thirty days.
    public const double RenewalWindowMs = 30d * 24 * 60 * 60 * 1000;
}
