using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Authorization;

/// <summary>
/// RefreshAfter is a string, not a number of milliseconds.
/// </summary>
public sealed record HostDirectoryViewLifecycle(string Phase, string AccountId, string RefreshAfter);

public sealed class HostDirectoryViewConfirmerPorts
{
    /// <summary>Account service accessor.</summary>
    public required Func<IHostDirectoryViewAccountService> Service { get; init; }

    /// <summary>
    /// The lifecycle is read through a delegate, so each call sees the current phase and account
    /// rather than a value captured at construction.
    /// </summary>
    public required Func<HostDirectoryViewLifecycle> Lifecycle { get; init; }

    /// <summary>Host account base URL.</summary>
    public required Func<string> BaseUrl { get; init; }

    /// <summary>Returns the host's Ed25519 identity or null when none.</summary>
    public required Func<JsonObject?> Identity { get; init; }

    /// <summary>
    /// Produces the base64 Ed25519 signature of the given signed-message text. May throw.
    /// </summary>
    public required Func<string, Task<string>> Sign { get; init; }

    /// <summary>View key that stamps the read.</summary>
    public required Func<string> ViewKey { get; init; }

    /// <summary>The signed-request context.</summary>
    public required Func<string> Context { get; init; }

    /// <summary>Optional HTTP client for the read.</summary>
    public HttpClient? Http { get; init; }

    /// <summary>Optional clock in Unix milliseconds.</summary>
    public Func<double>? Now { get; init; }

    /// <summary>
    /// Transport deadline override in milliseconds.
    /// </summary>
    public double? TimeoutMs { get; init; }
}
