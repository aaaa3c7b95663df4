/*
 * Collects the dependencies a desktop account service is built from into an immutable record;
 * callers must set the config, lifecycle coordinator, vault, HTTP client and device-access
 * factory, while the other members may stay null or keep their default.
 */
using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Account;

public sealed record DesktopAccountServiceOptions
{
    public required NativeOidcDesktopAccountConfig Config { get; init; }
    public required AccountSessionLifecycleCoordinator Lifecycle { get; init; }
    public required AccountSessionVault Vault { get; init; }
    public required HttpClient Http { get; init; }
    /// <summary>
    /// Falls back to SystemClock.Instance when no clock is given at initialization.
    /// </summary>
    public IClock Clock { get; init; } = SystemClock.Instance;
    public DesktopDeviceClaim? DeviceClaim { get; init; }
    public IAccountControllerIdentity? AccountIdentities { get; init; }
    public Func<JsonObject>? DeviceClientInfo { get; init; }
    public required Func<AccountDeviceAccessSourceOptions, IAccountDeviceAccessProvider> DeviceAccessFactory { get; init; }
    public Func<int, byte[]>? RandomBytes { get; init; }
    public PriroviaLoginClientInfo? PriroviaClient { get; init; }
}
