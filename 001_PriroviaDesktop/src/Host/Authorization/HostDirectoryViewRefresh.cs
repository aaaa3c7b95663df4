/*
 * Result records for reading a host directory view and for one attempt's verdict, with optional
 * etag, key, code and timings.
 */
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Authorization;

public sealed record HostDirectoryViewReadResult(
    string Kind,
    string? Etag = null,
    string? Key = null,
    string? Code = null,
    double? RetryAfterMs = null,
    double? BackoffMs = null);

public sealed record HostDirectoryViewAttempt(
    string Verdict,
    string Read,
    double? BackoffMs = null);
