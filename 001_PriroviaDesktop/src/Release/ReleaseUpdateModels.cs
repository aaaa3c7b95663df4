/*
 * Immutable records holding an update decision and the check result that wraps it; versions,
 * timestamps and codes stay unparsed strings.
 */
namespace Prirovia.Desktop.Release;

/// <summary>
/// LatestBuild may be omitted by callers and then defaults to null.
/// </summary>
public sealed record ReleaseUpdateDecision(
    string Kind,
    string CurrentVersion,
    string LatestVersion,
    string MinimumSupportedVersion,
    string Severity,
    string EnforcementAt,
    bool CanStartRemoteSession,
    int? LatestBuild = null);

/// <summary>
/// Decision is required, while Artifact, Notes and ErrorCode may be null.
/// </summary>
public sealed record ReleaseUpdateCheckResult(
    string Status,
    string CheckedAt,
    string Source,
    ReleaseUpdateDecision Decision,
    DesktopReleaseArtifact? Artifact,
    ReleaseNotes? Notes,
    string? ErrorCode);
