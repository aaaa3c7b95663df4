using System.Collections.Generic;

namespace Prirovia.Desktop.Release;

/// <summary>Signed payload: schema version, publication time, desktop release row and mobile rows.</summary>
public sealed record ReleaseUpdateManifestPayload(int SchemaVersion, string PublishedAt, DesktopReleaseNode Release, ReleaseMobileNodes Mobile)
{
    /// <summary>
    /// These constants are static, so they are not record properties and never appear in the
    /// serialized payload or its equality checks; a reader must take product and channel from
    /// elsewhere. PublishedAt and EnforcementAt stay strings here, so any date format check happens
    /// wherever the payload is parsed, not in these records.
    /// </summary>
    public const string Product = "prirovia-remote";
    public const string Channel = "stable";
}

/// <summary>Both mobile row targets retained inside one signed payload.</summary>
public sealed record ReleaseMobileNodes(AndroidReleaseNode Android, IosReleaseNode Ios);

/// <summary>iOS release row with its App Store id and link.</summary>
public sealed record IosReleaseNode(
    string Version,
    int Build,
    string MinimumSupportedVersion,
    string Severity,
    string EnforcementAt,
    ReleaseNotes Notes,
    string AppStoreId,
    string AppStoreUrl);

/// <summary>Android release row with store deep links, the official APK and the official page.</summary>
public sealed record AndroidReleaseNode(
    string VersionName,
    int VersionCode,
    string MinimumSupportedVersion,
    string Severity,
    string EnforcementAt,
    ReleaseNotes Notes,
    IReadOnlyDictionary<string,string> StoreDeepLinks,
    AndroidOfficialApk OfficialApk,
    string OfficialPageUrl);
