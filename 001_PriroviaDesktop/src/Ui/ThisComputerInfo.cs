/*
 * Describes the running machine's Windows release and processor architecture, read once and cached
 * for the process. The first Read call runs ReadNow, which passes the registry's display version
 * and the OS build to WindowsLabel, and the OS architecture to ArchitectureLabel.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Prirovia.Desktop.Ui;

public sealed record ThisComputerFacts(string System, string Architecture);

public static partial class ThisComputerInfo
{
    private static readonly Lazy<ThisComputerFacts> Current = new(ReadNow);

    public static string WindowsLabel(int build, string? displayVersion)
    {
        // Builds from 22000 count as Windows 11, so 22631 gives "Windows 11" and 19045 gives
        // "Windows 10".
        var release = build >= 22_000 ? "Windows 11" : "Windows 10";
        // The version is appended only when it looks like "23H2", giving "Windows 11 23H2"; other
        // text is dropped.
        return displayVersion is { } version && FeatureUpdate().IsMatch(version)
            ? $"{release} {version}"
            : release;
    }

    public static string ArchitectureLabel(Architecture architecture) =>
        architecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "ARM64",
            Architecture.X86 => "x86",
            _ => architecture.ToString()
        };

    public static ThisComputerFacts Read() => Current.Value;

    private static ThisComputerFacts ReadNow()
    {
        string? version = null;
        try
        {
            using var windows = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            version = windows?.GetValue("DisplayVersion") as string;
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or IOException
                or UnauthorizedAccessException)
        {
        }

        return new(
            WindowsLabel(Environment.OSVersion.Version.Build, version),
            ArchitectureLabel(RuntimeInformation.OSArchitecture));
    }

    [GeneratedRegex(@"^\d{2}H[12]\z")]
    private static partial Regex FeatureUpdate();
}
