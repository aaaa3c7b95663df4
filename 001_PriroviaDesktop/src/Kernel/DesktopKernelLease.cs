/*
 * Record of a lease handle with its expiry and remaining milliseconds.
 */
namespace Prirovia.Desktop.Kernel;

public sealed record DesktopKernelLease(string Handle, string ExpiresAt, double RemainingLeaseMs);
