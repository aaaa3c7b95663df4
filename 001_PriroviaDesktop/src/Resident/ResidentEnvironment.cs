using System;
using System.Net.Http;
using System.Threading.Tasks;
using Prirovia.Desktop.Crypto;
using Prirovia.Desktop.Host.Trust;
using Prirovia.Desktop.Release;
using Prirovia.Desktop.Reminders;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Resident;

/// <summary>Everything a resident builds from. Equality is by value.</summary>
public sealed record ResidentEnvironment
{
    /// <summary>The single root every on-disk store of one resident lives under.</summary>
    public required string UserDataRoot { get; init; }

    /// <summary>The executable this resident was launched from.</summary>
    public required string ExecutablePath { get; init; }

    /// <summary>A packaged release build, or a development runtime.</summary>
    public bool Release { get; init; }

    /// <summary>
    /// It defaults to null despite its non-null type, so every constructor has to set it
    /// explicitly.
    /// </summary>
    public DesktopRuntimeConfiguration Runtime { get; init; } = null!;

    /// <summary>Secure storage; <c>null</c> where none is provided.</summary>
    public ISecretProtector? Protector { get; init; }

    /// <summary>This host's device identity.</summary>
    public string DeviceId { get; init; } = null!;

    /// <summary>
    /// Signs the given string and returns the signature. It must be set before use, because it
    /// defaults to null despite its non-null type.
    /// </summary>
    public Func<string, string> SignPayload { get; init; } = null!;

    /// <summary>
    /// Asked each time it is needed, and may return null when no signer is available.
    /// </summary>
    public Func<IDeviceSigner?> ControllerIdentity { get; init; } = null!;

    public Func<string> InstallationId { get; init; } = null!;

    public string? SignalOrigin { get; init; }

    /// <summary>The host's HTTP transport.</summary>
    public HttpMessageHandler Handler { get; init; } = null!;

    /// <summary>Release-update context; null where there is nothing to update.</summary>
    public ReleaseUpdateClientConfig? UpdateConfig { get; init; }

    public InstallerLauncher? LaunchInstaller { get; init; }

    public InstallerSignatureVerifier? VerifyInstallerSignature { get; init; }

    /// <summary>
    /// Runs the action after the given delay. Disposing the returned handle is how a caller cancels
    /// it.
    /// </summary>
    public Func<TimeSpan, Action, IDisposable> Schedule { get; init; } = null!;

    public IReminderTimers? ReminderTimers { get; init; }

    /// <summary>Where this host's own log files go.</summary>
    public string HostDataRoot { get; init; } = null!;

    /// <summary>Native-crash dump directory; <c>null</c> is "do not capture".</summary>
    public string? CrashDumpsDirectory { get; init; }

    public Action<string>? ShowItemInFolder { get; init; }

    public Action<string>? WriteClipboard { get; init; }

    public Func<string, Task>? OpenExternal { get; init; }

    public AgentHookLocations? AgentHooks { get; init; }
}
