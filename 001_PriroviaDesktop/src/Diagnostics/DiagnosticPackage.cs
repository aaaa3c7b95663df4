/*
 * Builds a diagnostics ZIP archive in memory and maintains the bounded log files it draws from.
 * Collect turns a summary object, the tails of log and diagnostic files, redacted host files and
 * the newest crash dumps into named entries. CreateZip deflates those entries into ZIP bytes, and
 * WriteAsync saves the result to the chosen path. On the writing side, DiagnosticRotatingLog
 * redacts, caps and escapes each line and shifts numbered files before a size limit is passed,
 * while AppendBoundedLine keeps a single ".1" backup, which ControllerFiles later picks up. Reads,
 * rotations and log appends catch file-system failures and skip the affected file instead of
 * throwing.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Diagnostics;

/// <summary>
/// Bounded diagnostics package. It packages already-retained
/// logs, summaries and crash dumps; it does not require or start a child debugger.
/// </summary>
public static partial class DiagnosticPackage
{
    /// <summary>
    /// Default per-file ceiling for DiagnosticRotatingLog; LogFiles is the number of numbered files
    /// LogPaths yields, counting the live one.
    /// </summary>
    public const int LogMaxBytes = 5 * 1024 * 1024;
    public const int LogFiles = 3;
    /// <summary>
    /// Longest message, in UTF-16 chars, that DiagnosticRotatingLog writes before cutting it and
    /// appending an ellipsis.
    /// </summary>
    public const int LogLineMaxChars = 4000;
    /// <summary>
    /// Ceiling shared by RotateBoundedFile and AppendBoundedLine for the single-backup JSONL files.
    /// </summary>
    public const int BoundedJsonlMaxBytes = 1_048_576;
    /// <summary>
    /// Collect reads at most this many trailing bytes from each log and controller file; crash
    /// dumps use CrashDumpMaxBytes instead.
    /// </summary>
    public const int DefaultMaxFileBytes = 8 * 1024 * 1024;
    public const int DefaultMaxCrashDumps = 3;
    public const int CrashDumpMaxBytes = 32 * 1024 * 1024;
    public const string FilterExtension = "zip";
    /// <summary>
    /// Host files are cut to this many bytes, aligned to whole lines, after redaction.
    /// </summary>
    public const int HostFileMaxBytes = 2 * 1024 * 1024;
    public const string HostLifecycleFile = "bundled-host-lifecycle-v1.json";
    /// <summary>
    /// Each name is collected together with its ".1" sibling, which AppendBoundedLine's rotation
    /// produces.
    /// </summary>
    public static readonly IReadOnlyList<string> ControllerDiagnosticFiles =
    [
        "controller-connection-timing-v1.jsonl",
        "controller-kernel-timing-summary-v1.jsonl",
        "source-switch-diagnostics.jsonl",
        "public-source-switch-metrics.jsonl"
    ];
    /// <summary>
    /// Paths are relative to the host root and use '/' separators; HostFiles splits them into
    /// platform path segments.
    /// </summary>
    public static readonly IReadOnlyList<string> HostDiagnosticFiles =
    [
        "diagnostics/session-kernel-lifecycle-v1.json",
        "diagnostics/native-media-quality-v1.json",
        "logs/main.log",
        "logs/native-host.log"
    ];
    /// <summary>
    /// A null root yields no files. For root R, "logs/main.log" becomes the pair
    /// ("host/logs/main.log", R combined with "logs" and "main.log"), so archive names keep forward
    /// slashes.
    /// </summary>
    public static IReadOnlyList<(string Name, string File)> HostFiles(string? hostRoot) => hostRoot is null ? [] :
        HostDiagnosticFiles.Select(name => ("host/" + name,
            System.IO.Path.Combine(new[] { hostRoot }.Concat(name.Split('/')).ToArray()))).ToList();
    /// <summary>
    /// Returns the last maxBytes bytes of the file, starting at a line boundary, with secrets
    /// redacted line by line. Returns null when the file cannot be read.
    /// </summary>
    public static byte[]? ReadHostFile(string file, int maxBytes = HostFileMaxBytes)
    {
        if (maxBytes < 0) { throw new ArgumentOutOfRangeException(nameof(maxBytes)); }
        // One extra byte is read so that CompleteTailOffset can tell a file that fits exactly from
        // one that was cut.
        var bytes = ReadTail(file, maxBytes + 1L);
        if (bytes is null) { return null; }
        // Dropping the partial first line also keeps the UTF-8 decode from starting inside a
        // multi-byte character.
        var start = CompleteTailOffset(bytes, maxBytes);
        var lines = Encoding.UTF8.GetString(bytes, start, bytes.Length - start).Split('\n');
        for (var i = 0; i < lines.Length; i++) { lines[i] = RedactLogSecrets(lines[i]); }
        var redacted = Encoding.UTF8.GetBytes(string.Join('\n', lines));
        // A replacement can be longer than the secret it hides, for example a two-char token
        // becoming "[redacted]", so the result is trimmed to a line boundary again.
        return redacted.Length <= maxBytes ? redacted : redacted[CompleteTailOffset(redacted, maxBytes)..];
    }
    /// <summary>
    /// Gives the index of the first byte after the earliest newline that leaves at most limit
    /// bytes. Example: "ab\ncd\nef" (8 bytes) with limit 5 starts the search at 8-5-1=2, finds the
    /// newline there and returns 3, keeping "cd\nef". With no newline in the window, the returned
    /// length yields an empty slice.
    /// </summary>
    private static int CompleteTailOffset(byte[] bytes, int limit)
    {
        if (bytes.Length <= limit) { return 0; }
        var newline = Array.IndexOf(bytes, (byte)'\n', bytes.Length - limit - 1);
        return newline >= 0 ? newline + 1 : bytes.Length;
    }
    /// <summary>
    /// Yields nine pairs: each of the four controller files plus its ".1" backup, and the host
    /// lifecycle file under the "diagnostics" subfolder.
    /// </summary>
    public static IReadOnlyList<(string Name, string File)> ControllerFiles(string userData)
    {
        var files = new List<(string, string)>();
        files.AddRange(ControllerDiagnosticFiles.SelectMany(name => new[]
        {
            (name, System.IO.Path.Combine(userData, name)), (name + ".1", System.IO.Path.Combine(userData, name + ".1"))
        }));
        files.Add((HostLifecycleFile, System.IO.Path.Combine(userData, "diagnostics", HostLifecycleFile)));
        return files.AsReadOnly();
    }
    /// <summary>
    /// Name pattern is prefix-YYYYMMDD-HHmm.zip with zero padding, so 9:05 becomes "0905". The
    /// prefix depends on the english flag.
    /// </summary>
    public static string FileName(DateTime localNow, bool english = false)
        => $"{(english ? "Prirovia-diagnostics" : "Codow诊断包")}-{localNow.Year:D4}{localNow.Month:D2}{localNow.Day:D2}-{localNow.Hour:D2}{localNow.Minute:D2}.zip";
    public static string DefaultPath(string downloadsDirectory, DateTime localNow, bool english = false)
        => System.IO.Path.Combine(downloadsDirectory, FileName(localNow, english));

    /// <summary>
    /// Keeps the "Bearer " prefix in group 1 and replaces only the token. The lookbehind stops
    /// matches inside longer words.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_])(Bearer\s+)[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerPattern();
    /// <summary>
    /// Group 1 keeps the key, its optional quotes and the ':' or '=' separator. A quoted value
    /// keeps its quotes through groups 2 and 3 and may contain escaped characters. An unquoted
    /// value ends at a quote, whitespace, ',', ';', '}' or '&amp;'. Example: "token=abc&amp;x=1"
    /// becomes "token=[redacted]&amp;x=1". The lookbehind keeps "refresh_token" from also matching
    /// as a bare "token".
    /// </summary>
    [GeneratedRegex("(\"?(?<![A-Za-z0-9_])(?:access_?token|refresh_?token|id_?token|session_?token|token|password|secret|credential|authorization)\"?\\s*[:=]\\s*)(?:(\")(?:\\\\[^\\r\\n]|[^\"\\\\\\r\\n])*(\"?)|[^\"\\s,;}&]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FieldPattern(); // also redacts JSON's quoted member form.
    /// <summary>
    /// Case-sensitive. It keeps the SDP "a=ice-pwd:" attribute name and replaces the rest of the
    /// non-whitespace run.
    /// </summary>
    [GeneratedRegex(@"(a=ice-pwd:)\S+", RegexOptions.CultureInvariant)] private static partial Regex IcePattern();
    /// <summary>
    /// Order matters. "authorization: Bearer xyz" first becomes "authorization: Bearer [redacted]".
    /// FieldPattern then replaces the unquoted word "Bearer", giving "authorization: [redacted]
    /// [redacted]".
    /// </summary>
    public static string RedactLogSecrets(string message)
    {
        var redacted = BearerPattern().Replace(message, "$1[redacted]");
        redacted = FieldPattern().Replace(redacted, "$1$2[redacted]$3");
        return IcePattern().Replace(redacted, "$1[redacted]");
    }
    /// <summary>
    /// Numbers go before the extension: "main.log" with 3 files gives main.log, main.1.log and
    /// main.2.log. A base name without an extension gets plain suffixes such as "x.1".
    /// </summary>
    public static IReadOnlyList<string> LogPaths(string directory, string baseName = "main.log", int files = LogFiles)
    {
        var ext = System.IO.Path.GetExtension(baseName);
        var stem = baseName[..^ext.Length];
        return Enumerable.Range(0, files).Select(i => System.IO.Path.Combine(directory, i == 0 ? baseName : $"{stem}.{i}{ext}")).ToList();
    }
    /// <summary>Rotate before a write exceeds the resident-log ceiling. Symlinked log files are left untouched.</summary>
    public static void RotateBoundedFile(string file, long incomingBytes, long maxBytes = BoundedJsonlMaxBytes)
    {
        try
        {
            var info = new FileInfo(file);
            // Rotation happens only when the pending write would pass the limit. Example: a
            // 1,048,000-byte file with 600 incoming bytes exceeds 1,048,576 and is moved.
            // Reparse-point files are never moved.
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0 && info.Length + incomingBytes > maxBytes)
            {
                // Overwriting means only one backup generation exists; the previous ".1" is lost.
                System.IO.File.Move(file, file + ".1", overwrite: true);
            }
        }
        catch (Exception) { /* Diagnostics are non-recursive and must not break callers. */ }
    }
    /// <summary>Append a single diagnostic line without following link-like log files.</summary>
    public static void AppendBoundedLine(string file, string line, long maxBytes = BoundedJsonlMaxBytes)
    {
        try
        {
            // The line is written exactly as given, so the caller supplies any trailing newline.
            // The file is written as UTF-8 without a byte-order mark.
            RotateBoundedFile(file, Encoding.UTF8.GetByteCount(line), maxBytes);
            System.IO.File.AppendAllText(file, line, new UTF8Encoding(false));
        }
        catch (Exception) { /* Diagnostics are non-recursive and must not break callers. */ }
    }
    /// <summary>
    /// Returns the last maxBytes bytes with no line alignment. Missing files, directories, reparse
    /// points and any I/O failure give null.
    /// </summary>
    private static byte[]? ReadTail(string file, long maxBytes)
    {
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists || (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) { return null; }
            // ReadWrite and Delete sharing let a log be read while a writer holds it open or while
            // rotation moves it.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = (int)Math.Min(stream.Length, maxBytes);
            stream.Seek(stream.Length - length, SeekOrigin.Begin);
            var bytes = new byte[length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Walks the root plus up to three nested directory levels and skips reparse points, so link
    /// cycles are not followed. It returns the paths of the newest .dmp files by last write time,
    /// at most limit of them.
    /// </summary>
    private static List<string> ListCrashDumps(string directory, int limit)
    {
        var found = new List<(string Path, DateTime Modified)>();
        void Walk(string dir, int depth)
        {
            if (depth > 3) { return; }
            string[] entries;
            // A directory that cannot be listed is silently skipped rather than aborting the whole
            // walk.
            try { entries = System.IO.Directory.GetFileSystemEntries(dir); } catch (Exception) { return; }
            foreach (var entry in entries)
            {
                FileSystemInfo info;
                // DirectoryInfo.Exists is true only for directories, so anything else is treated
                // as a file.
                try { info = new DirectoryInfo(entry) is { Exists: true } d ? d : new FileInfo(entry); }
                catch (Exception) { continue; }
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) { continue; }
                if (info is DirectoryInfo) { Walk(entry, depth + 1); continue; }
                if (info.Exists && entry.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)) { found.Add((entry, info.LastWriteTimeUtc)); }
            }
        }
        Walk(directory, 0);
        return found.OrderByDescending(entry => entry.Modified).Take(limit).Select(entry => entry.Path).ToList();
    }

    /// <summary>
    /// Builds the fixed product and component labels plus each switch's enabled flag and expiry in
    /// epoch milliseconds. Collect later adds the OS line and the export time to a copy.
    /// </summary>
    public static JsonObject ControllerSummary(string platform, string version, string build, string supportCode,
        DiagnosticSwitchState connectionTiming, DiagnosticSwitchState statsOverlay)
    {
        JsonObject Switch(DiagnosticSwitchState state) => new()
        {
            ["enabled"] = state.Enabled,
            ["expiresAtEpochMs"] = state.ExpiresAtEpochMs
        };
        return new()
        {
            ["product"] = "Codow远程控制", ["component"] = "controller", ["platform"] = platform,
            ["version"] = version, ["build"] = build, ["supportCode"] = supportCode,
            ["diagnostics"] = new JsonObject
            {
                ["connectionTiming"] = Switch(connectionTiming), ["statsOverlay"] = Switch(statsOverlay)
            }
        };
    }
    /// <summary>
    /// Example: OS version 1.2.3 on Arm64 gives "Windows_NT 1.2.3 arm64". X86 maps to "ia32", and
    /// any other architecture uses its lower-cased enum name.
    /// </summary>
    public static string OsLine()
    {
        var version = Environment.OSVersion.Version;
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "ia32",
            var other => other.ToString().ToLowerInvariant()
        };
        return $"Windows_NT {version.Major}.{version.Minor}.{version.Build} {arch}";
    }
    /// <summary>
    /// about.json always comes first. Unreadable or missing sources are skipped without an entry,
    /// so the list has at least one element.
    /// </summary>
    public static List<DiagnosticPackageEntry> Collect(
        JsonObject summary, IEnumerable<string> logPaths, IEnumerable<(string Name, string File)> files,
        string? crashDumpsDirectory, DateTimeOffset now, string? osLine = null,
        int maxFileBytes = DefaultMaxFileBytes, int maxCrashDumps = DefaultMaxCrashDumps,
        IEnumerable<(string Name, string File)>? hostFiles = null)
    {
        // Cloning leaves the caller's summary unchanged while "os" and "exportedAt" are added.
        var about = (JsonObject)summary.DeepClone();
        about["os"] = osLine ?? OsLine();
        about["exportedAt"] = JsDate.ToIsoString(now.ToUnixTimeMilliseconds());
        var entries = new List<DiagnosticPackageEntry>
        {
            new("about.json", Encoding.UTF8.GetBytes(StringifyIndented(about) + "\n"))
        };
        // Log entries use only the file name under "logs/", so two paths with the same file name
        // yield two entries with the same name.
        foreach (var file in logPaths)
        {
            var data = ReadTail(file, maxFileBytes);
            if (data is not null) { entries.Add(new("logs/" + System.IO.Path.GetFileName(file), data)); }
        }
        foreach (var (name, file) in files)
        {
            var data = ReadTail(file, maxFileBytes);
            if (data is not null) { entries.Add(new("diagnostics/" + name, data)); }
        }
        // Host entries keep their given names and are the only ones redacted here. Rotating-log
        // content was already redacted when it was written.
        foreach (var (name, file) in hostFiles ?? [])
        {
            var data = ReadHostFile(file, HostFileMaxBytes);
            if (data is not null) { entries.Add(new(name, data)); }
        }
        if (crashDumpsDirectory is not null)
        {
            foreach (var dump in ListCrashDumps(crashDumpsDirectory, maxCrashDumps))
            {
                // Each dump contributes at most its last CrashDumpMaxBytes bytes.
                var data = ReadTail(dump, CrashDumpMaxBytes);
                if (data is not null) { entries.Add(new("crashes/" + System.IO.Path.GetFileName(dump), data)); }
            }
        }
        return entries;
    }

    /// <summary>
    /// The whole archive is built in memory and written in one call. Collection runs on the thread
    /// pool, while CreateZip runs on the caller's context. The token can stop the collection task
    /// before it starts and can cancel the final write.
    /// </summary>
    public static async Task WriteAsync(
        string userChosenPath, JsonObject summary, IEnumerable<string> logPaths, IEnumerable<(string Name, string File)> files,
        string? crashDumpsDirectory, DateTimeOffset now, CancellationToken cancellation = default,
        IEnumerable<(string Name, string File)>? hostFiles = null)
    {
        var zip = CreateZip(await Task.Run(() => Collect(summary, logPaths, files, crashDumpsDirectory, now,
            hostFiles: hostFiles), cancellation), now.ToLocalTime().DateTime);
        await System.IO.File.WriteAllBytesAsync(userChosenPath, zip, cancellation);
    }
    /// <summary>
    /// Two-space indentation with compact empty containers. {"a":[1]} becomes "{", "  \"a\": [", "
    /// 1", "  ]", "}" on separate lines.
    /// </summary>
    public static string StringifyIndented(JsonNode? value)
    {
        var builder = new StringBuilder();
        Write(builder, value, 0);
        return builder.ToString();
    }
    private static void Write(StringBuilder builder, JsonNode? value, int depth)
    {
        if (value is null) { builder.Append("null"); return; }
        switch (value)
        {
            case JsonObject obj:
                if (obj.Count == 0) { builder.Append("{}"); return; }
                builder.Append("{\n");
                var first = true;
                foreach (var (key, child) in obj)
                {
                    if (!first) { builder.Append(",\n"); }
                    first = false;
                    builder.Append(' ', (depth + 1) * 2);
                    // Keys go through the shared quoting routine, so escaping matches the scalar
                    // output.
                    JsJson.Quote(builder, key);
                    builder.Append(": ");
                    Write(builder, child, depth + 1);
                }
                builder.Append('\n').Append(' ', depth * 2).Append('}');
                break;
            case JsonArray arr:
                if (arr.Count == 0) { builder.Append("[]"); return; }
                builder.Append("[\n");
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0) { builder.Append(",\n"); }
                    builder.Append(' ', (depth + 1) * 2);
                    Write(builder, arr[i], depth + 1);
                }
                builder.Append('\n').Append(' ', depth * 2).Append(']');
                break;
            default:
                // Scalars: reuse the shared scalar stringifier.
                builder.Append(JsJson.Stringify(value));
                break;
        }
    }

    /// <summary>
    /// Standard reflected CRC-32 lookup table, the checksum ZIP stores for each entry's
    /// uncompressed data.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var value = (uint)n;
        for (var i = 0; i < 8; i++) { value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1; }
        return value;
    }).ToArray();
    public static uint Crc32(ReadOnlySpan<byte> data)
    {
        // Starts with all bits set and inverts the result at the end, as CRC-32 requires.
        var value = 0xFFFFFFFFu;
        foreach (var b in data) { value = CrcTable[(value ^ b) & 0xFF] ^ (value >> 8); }
        return value ^ 0xFFFFFFFFu;
    }
    /// <summary>
    /// Writes a local header plus compressed data for each entry, while the central directory
    /// builds up in a second stream. That directory and the end record follow. Sizes and offsets
    /// are 32-bit and the entry count is 16-bit, with no Zip64 records.
    /// </summary>
    public static byte[] CreateZip(IReadOnlyList<DiagnosticPackageEntry> entries, DateTime localNow)
    {
        // DOS time with two-second resolution. 14:37:09 gives (14<<11)|(37<<5)|4 = 29860. The date
        // packs the years since 1980, the month and the day the same way.
        var minute = (ushort)(((localNow.Hour << 11) | (localNow.Minute << 5) | (localNow.Second / 2)) & 0xFFFF);
        var day = (ushort)((((localNow.Year - 1980) << 9) | (localNow.Month << 5) | localNow.Day) & 0xFFFF);
        using var output = new MemoryStream();
        using var central = new MemoryStream();
        using var writer = new BinaryWriter(output);
        using var centralWriter = new BinaryWriter(central);
        foreach (var entry in entries)
        {
            var name = Encoding.UTF8.GetBytes(entry.Name);
            byte[] compressed;
            using (var compressedStream = new MemoryStream())
            {
                // ZIP method 8 expects raw deflate data. Disposing the DeflateStream flushes the
                // final block before the bytes are read, and leaveOpen keeps the buffer usable
                // afterwards.
                using (var deflate = new System.IO.Compression.DeflateStream(compressedStream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                {
                    deflate.Write(entry.Data);
                }
                compressed = compressedStream.ToArray();
            }
            var crc = Crc32(entry.Data);
            // The local header's offset is recorded before writing, because the central directory
            // entry must point to it.
            var offset = (uint)output.Position;
            // Local header: signature, version 20, flag 0x0800 marking UTF-8 names, method 8,
            // time, date, CRC, sizes, name length and an empty extra field.
            writer.Write(0x04034b50u); writer.Write((ushort)20); writer.Write((ushort)0x0800); writer.Write((ushort)8);
            writer.Write(minute); writer.Write(day); writer.Write(crc);
            writer.Write((uint)compressed.Length); writer.Write((uint)entry.Data.Length);
            writer.Write((ushort)name.Length); writer.Write((ushort)0); writer.Write(name); writer.Write(compressed);
            // Central entry: it mirrors the local header and adds zero comment, disk, internal and
            // external attribute fields, then the local offset and name.
            centralWriter.Write(0x02014b50u); centralWriter.Write((ushort)20); centralWriter.Write((ushort)20);
            centralWriter.Write((ushort)0x0800); centralWriter.Write((ushort)8); centralWriter.Write(minute);
            centralWriter.Write(day); centralWriter.Write(crc); centralWriter.Write((uint)compressed.Length);
            centralWriter.Write((uint)entry.Data.Length); centralWriter.Write((ushort)name.Length);
            centralWriter.Write((ushort)0); centralWriter.Write((ushort)0); centralWriter.Write((ushort)0);
            centralWriter.Write((ushort)0); centralWriter.Write(0u); centralWriter.Write(offset); centralWriter.Write(name);
        }
        // Flushing makes output.Position and the central bytes reflect every write before the
        // directory's offset is taken.
        writer.Flush(); centralWriter.Flush();
        var centralOffset = (uint)output.Position;
        var centralBytes = central.ToArray();
        writer.Write(centralBytes);
        // End record: disk numbers zero, the entry count twice, the directory's size and offset,
        // and no comment.
        writer.Write(0x06054b50u); writer.Write((ushort)0); writer.Write((ushort)0);
        writer.Write((ushort)entries.Count); writer.Write((ushort)entries.Count);
        writer.Write((uint)centralBytes.Length); writer.Write(centralOffset); writer.Write((ushort)0);
        writer.Flush();
        return output.ToArray();
    }
}

/// <summary>
/// Resident diagnostics: a bounded rotating log, plus an optional
/// development copy that is appended to without rotation.
/// </summary>
public sealed class ResidentDiagnosticLog
{
    /// <summary>
    /// Defaults for the rotating copy: 2 MiB per file and three files, smaller than the
    /// DiagnosticRotatingLog defaults.
    /// </summary>
    public const long MaxBytes = 2 * 1024 * 1024;
    public const int Files = 3;
    private readonly DiagnosticRotatingLog? rotating;
    /// <summary>
    /// Opened once in append mode with AutoFlush, so each line reaches the file at once. If opening
    /// fails, the copy is silently disabled.
    /// </summary>
    private readonly StreamWriter? development;
    /// <summary>
    /// Guards only the development writer; the rotating log has its own lock.
    /// </summary>
    private readonly System.Threading.Lock gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();

    public ResidentDiagnosticLog(string? logDirectory, string? developmentPath,
        long maxBytes = MaxBytes, int files = Files)
    {
        rotating = string.IsNullOrEmpty(logDirectory) ? null : new(logDirectory, "main.log", maxBytes, files);
        try { development = string.IsNullOrEmpty(developmentPath) ? null
            : new(new FileStream(developmentPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Prirovia.Desktop.Processes.ChildLogEncoding.Utf8) { AutoFlush = true }; }
        catch (Exception) { development = null; }
    }

    /// <summary>
    /// The rotating log gets the message at level "info" with its own redaction and cap. The
    /// development copy gets the line as passed in, prefixed with local time and seconds since
    /// construction, for example "[14:37:09.123 +    5.25 s] text".
    /// </summary>
    public void Write(string line)
    {
        rotating?.Write("info", line);
        if (development is null) { return; }
        using var _ = gate.EnterScope();
        try
        {
            development.WriteLine($"[{DateTime.Now:HH:mm:ss.fff} +{clock.Elapsed.TotalSeconds,8:F2} s] {line}");
        }
        catch (Exception) { /* Diagnostics must not break the bridge. */ }
    }
}

/// <summary>A synchronous rotating logger (5 MiB per file by default). Secrets are redacted before writing.</summary>
public sealed class DiagnosticRotatingLog
{
    private static readonly System.Text.Encoding Utf8 = new UTF8Encoding(false);
    private readonly string baseName;
    private readonly object gate = new();
    private readonly long maxBytes;
    private readonly int files;
    /// <summary>
    /// Cached byte length of the live file. It is null until the first write reads it from disk and
    /// is then kept in memory, so changes made by other writers are not seen.
    /// </summary>
    private long? size;
    public DiagnosticRotatingLog(string directory, string baseName = "main.log", long maxBytes = DiagnosticPackage.LogMaxBytes, int files = DiagnosticPackage.LogFiles)
    {
        Directory = directory; this.baseName = baseName; this.maxBytes = maxBytes; this.files = files;
    }
    public string Directory { get; }
    public string File => System.IO.Path.Combine(Directory, baseName);
    public IReadOnlyList<string> Paths() => DiagnosticPackage.LogPaths(Directory, baseName, files);
    /// <summary>
    /// Each message becomes one line: it is redacted, cut to LogLineMaxChars, and has its line
    /// breaks escaped. "a\r\nb" becomes "a\nb" with a literal backslash-n, because "\r\n" is
    /// replaced before "\n".
    /// </summary>
    public void Write(string level, string message, DateTimeOffset? now = null)
    {
        lock (gate)
        {
            try
            {
                var redacted = DiagnosticPackage.RedactLogSecrets(message);
                var bounded = redacted.Length > DiagnosticPackage.LogLineMaxChars ? redacted[..DiagnosticPackage.LogLineMaxChars] + "…" : redacted;
                var text = $"{JsDate.ToIsoString((now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds())} [{level}] {bounded.Replace("\r\n", "\\n", StringComparison.Ordinal).Replace("\n", "\\n", StringComparison.Ordinal)}\n";
                var bytes = Utf8.GetByteCount(text);
                if (size is null)
                {
                    System.IO.Directory.CreateDirectory(Directory);
                    size = System.IO.File.Exists(File) ? new FileInfo(File).Length : 0;
                }
                // Rotation runs before an append that would pass maxBytes. A single line longer
                // than maxBytes is still written, into the freshly emptied file.
                if (size + bytes > maxBytes) { Rotate(); }
                System.IO.File.AppendAllText(File, text, Utf8);
                // The size advances only after a successful append, because a failed append jumps
                // to the catch block.
                size += bytes;
            }
            catch (Exception) { /* Diagnostics must not break the bridge. */ }
        }
    }
    /// <summary>
    /// Deletes the oldest file, then shifts every other file up one slot, newest last, so
    /// main.1.log becomes main.2.log before main.log becomes main.1.log. Each step's failure is
    /// ignored, and the size resets to zero.
    /// </summary>
    private void Rotate()
    {
        var paths = Paths();
        try { System.IO.File.Delete(paths[^1]); } catch (Exception) { }
        for (var i = paths.Count - 2; i >= 0; i--) { try { if (System.IO.File.Exists(paths[i])) { System.IO.File.Move(paths[i], paths[i + 1], true); } } catch (Exception) { } }
        size = 0;
    }
}
