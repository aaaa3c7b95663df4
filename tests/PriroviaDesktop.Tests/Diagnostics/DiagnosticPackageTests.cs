using System.IO.Compression;
using Prirovia.Desktop.Diagnostics;
using Xunit;

namespace Prirovia.Desktop.Tests.Diagnostics;

public class DiagnosticPackageTests
{
    [Fact]
    public async Task PackageHoldsSummaryLogsAndRedactedHostFiles()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var host = Path.Combine(root, "host");
        Directory.CreateDirectory(Path.Combine(host, "logs"));
        File.WriteAllText(Path.Combine(root, "main.log"), "started\n");
        File.WriteAllText(Path.Combine(root, "controller-connection-timing-v1.jsonl"), "{\"ms\":12}\n");
        File.WriteAllText(Path.Combine(host, "logs", "main.log"), "sent Bearer abc.def\n{\"password\":\"hunter2\",\"ok\":1}\n");
        var summary = DiagnosticPackage.ControllerSummary("win32", "1.2.3", "45", "SUP-1", new(false, null), new(true, 5));
        // The file name keeps year, month, day, hour and minute, and drops the seconds.
        var zip = Path.Combine(root, DiagnosticPackage.FileName(new DateTime(2026, 1, 2, 3, 4, 5), english: true));

        // absent.log does not exist and must be skipped without failing the export.
        await DiagnosticPackage.WriteAsync(zip, summary, [Path.Combine(root, "main.log"), Path.Combine(root, "absent.log")],
            DiagnosticPackage.ControllerFiles(root), null, DateTimeOffset.FromUnixTimeMilliseconds(0),
            hostFiles: DiagnosticPackage.HostFiles(host));

        Assert.EndsWith("Prirovia-diagnostics-20260102-0304.zip", zip);
        using var archive = ZipFile.OpenRead(zip);
        string Read(string name) => new StreamReader(archive.GetEntry(name)!.Open()).ReadToEnd();
        // Entry order is fixed: summary, controller logs, controller diagnostics, then host files.
        Assert.Equal(new[] { "about.json", "logs/main.log", "diagnostics/controller-connection-timing-v1.jsonl", "host/logs/main.log" },
            archive.Entries.Select(entry => entry.FullName));
        // Time 0 is written as an ISO string with milliseconds.
        Assert.Contains("\"exportedAt\": \"1970-01-01T00:00:00.000Z\"", Read("about.json"));
        Assert.Contains("\"supportCode\": \"SUP-1\"", Read("about.json"));
        Assert.Equal("started\n", Read("logs/main.log"));
        // Host logs lose Bearer tokens and password values. Other JSON fields and line breaks
        // stay.
        Assert.Equal("sent Bearer [redacted]\n{\"password\":\"[redacted]\",\"ok\":1}\n", Read("host/logs/main.log"));
    }
}
