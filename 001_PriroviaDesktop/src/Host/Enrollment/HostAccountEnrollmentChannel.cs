using Prirovia.Desktop.Host.Authorization;
using Prirovia.Desktop.Protocol;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Enrollment;

/// <summary>
/// Code repeats the message so callers can match on it without parsing.
/// </summary>
public sealed class HostAccountEnrollmentChannelException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

public sealed record HostAccountEnrollmentRead(JsonObject Identity, HostAccountEnrollmentLocalState State);
/// <summary>Outcome of an account retirement together with the resulting
/// local state.</summary>
public sealed record HostAccountEnrollmentRetirement(string Outcome, HostAccountEnrollmentLocalState State);
/// <summary>
/// Callbacks the channel server dispatches to; each one takes the request's cancellation token.
/// </summary>
public sealed class HostAccountEnrollmentChannelHandler
{
    public required Func<CancellationToken, Task<HostAccountEnrollmentRead>> Read { get; init; }
    /// <summary>
    /// Takes a string and a JSON object and returns the signed proof as a string.
    /// </summary>
    public required Func<string, JsonObject, CancellationToken, Task<string>> SignProof { get; init; }
    public required Func<string, JsonObject, CancellationToken, Task<HostAccountEnrollmentLocalState>> Activate { get; init; }
    public required Func<string, CancellationToken, Task<HostAccountEnrollmentLocalState>> Suspend { get; init; }
    public required Func<string, CancellationToken, Task<HostAccountEnrollmentRetirement>> RetireAccount { get; init; }
}
