/*
 * Immutable records describing a desktop release: local protocol numbers, download artifacts with
 * a SHA-256 string and byte size, notes in several languages, and a release node that ties
 * version, support floor, severity and protocol range to keyed artifacts.
 */
using System.Collections.Generic;

namespace Prirovia.Desktop.Release;

public sealed record ReleaseLocalProtocols(int RemoteControl, int Workspace, int AgentBridge)
{
    /// <summary>
    /// A single shared instance of this build's protocol numbers; being a record, any instance with
    /// the same three values compares equal to it.
    /// </summary>
    public static readonly ReleaseLocalProtocols Current = new(
        RemoteControl: 5,
        Workspace: 2,
        AgentBridge: 5);
}

public sealed record DesktopReleaseArtifact(
    string Url,
    string Sha256,
    long SizeBytes,
    string Publisher,
    int? Build = null);

public sealed record ReleaseNotes(string ZhCN, string En, string? ZhHant = null);

public sealed record DesktopReleaseNode(
    string Version,
    string MinimumSupportedVersion,
    string Severity,
    string EnforcementAt,
    ReleaseNotes Notes,
    ReleaseProtocolRange Protocols,
    IReadOnlyDictionary<string, DesktopReleaseArtifact> Artifacts);

public sealed record AndroidOfficialApk(string Url, string Sha256, long SizeBytes);
