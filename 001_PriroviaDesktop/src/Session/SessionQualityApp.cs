namespace Prirovia.Desktop.Session;

using System.Net.NetworkInformation;
using System.Reflection;

/// <summary>
/// App identity and network shape captured into each session's quality
/// report.
/// </summary>
public static class SessionQualityApp
{
    /// <summary>
    /// Null when the assembly carries no file-version attribute or its text does not parse, so
    /// every reader below must handle a missing version.
    /// </summary>
    private static readonly Version? File = System.Version.TryParse(
        typeof(SessionQualityApp).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version,
        out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// App version as <c>major.minor.build</c>, taken from the assembly
    /// file version.
    /// </summary>
    public static string Version
    {
        get
        {
            var v = File;
            // Build is -1 when the file version has only two fields; clamping keeps "1.2" reading
            // as "1.2.0" rather than "1.2.-1".
            return v is null
                ? "0.0.0"
                : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    /// <summary>
    /// Build number from the fourth file-version field; null when absent.
    /// </summary>
    public static int? Build =>
        File is { Revision: >= 1 } v ? v.Revision : null;

    /// <summary>
    /// The machine's current default-route transport. Cellular is Wwanpp
    /// and Wwanpp2; anything not wireless or cellular is "ethernet" when
    /// wired and "other" otherwise. No known interface reads "unknown".
    /// </summary>
    public static string NetworkType()
    {
        // Null from the status helper means no current interface and maps to "unknown"; the typed
        // arm only classes wired versus other.
        return UserNetworkStatus.CurrentInterfaceType() switch
        {
            null => "unknown",
            NetworkInterfaceType.Wireless80211 => "wifi",
            NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2
                => "cellular",
            { } t => UserNetworkStatus.NetworkType(t) == UserNetworkStatus.Wired
                ? "ethernet"
                : "other"
        };
    }
}
