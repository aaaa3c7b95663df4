/*
 * Positional record carrying a session id, generation, device name and controlling flag, compared
 * by value.
 */
namespace Prirovia.Desktop.Host.Kernel;

public sealed record HostedKernelSession(string SessionId, long Generation, string DeviceName, bool Controlling);
