/*
 * Decides whether the packaged Windows host service is running by launching a bundled helper
 * executable with a readiness argument and checking its JSON reply. Read gates on packaging,
 * platform and cancellation, checks the helper's location through a caller callback, then runs the
 * query through ExecFile or a substituted runner. ExecFile starts the process with only the given
 * environment, a timeout and a cap on each output stream, and reports failures as a QueryResult.
 * Read and Parse report failures as HostServiceReadiness.Unavailable rather than passing errors
 * on.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.WindowsService;

/// <summary>Packaged Windows Service host readiness query.</summary>
public static partial class WindowsHostServiceReadiness
{
    /// <summary>
    /// Accepts a decimal of one to ten digits without a leading zero, a colon, and exactly 16
    /// lowercase hex digits; \z rejects even a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^[1-9][0-9]{0,9}:[a-f0-9]{16}\z")]
    private static partial Regex Instance();

    public static string? ServiceReadinessInstance(HostServiceReadiness value)
    {
        // An instance counts only when the state is running; any other state yields null.
        var instance = value.State is "running" ? value.Instance : null;
        if (instance is null || !Instance().IsMatch(instance))
        {
            return null;
        }

        var parts = instance.Split(':');
        // Ten digits can exceed uint.MaxValue, so 4294967296 followed by a colon and hex matches
        // the pattern yet returns null, as does an all-zero hex part.
        return ulong.Parse(parts[0], CultureInfo.InvariantCulture) <= uint.MaxValue && parts[1] != new string('0', 16)
            ? instance
            : null;
    }

    public static HostServiceReadiness Parse(string text)
    {
        // Inputs over 1024 UTF-8 bytes are refused before any parsing.
        if (Encoding.UTF8.GetByteCount(text) > 1024)
        {
            return HostServiceReadiness.Unavailable;
        }

        try
        {
            // The object must have exactly these four keys, protocol version 1 and the expected
            // type string.
            if (JsJson.Parse(text) is not JsonObject value ||
                !JsJson.HasExactKeys(value, ["instance", "protocolVersion", "state", "type"]) ||
                !HostJs.Is(value["protocolVersion"], 1d) ||
                !HostJs.Is(value["type"], "windows-host-service.readiness"))
            {
                return HostServiceReadiness.Unavailable;
            }

            var state = value["state"] is JsonValue stateNode ? JsJson.Str(stateNode) : null;
            if (state is "running" &&
                value["instance"] is JsonValue instanceNode)
            {
                var instance = JsJson.Str(instanceNode);
                // A running reply must carry an instance that passes ServiceReadinessInstance;
                // otherwise it falls through to Unavailable.
                if (instance is not null && ServiceReadinessInstance(new HostServiceReadiness("running", instance)) is not null)
                {
                    return new HostServiceReadiness("running", instance);
                }
            }

            // Not-running and unavailable replies are accepted only when the instance reads as
            // null.
            if ((state is "not-running" or "unavailable") && value["instance"] is null)
            {
                return new HostServiceReadiness(state, null);
            }
        }
        catch
        {
        }

        // Reached on malformed JSON, on any exception thrown while checking, or on a reply
        // matching none of the accepted shapes.
        return HostServiceReadiness.Unavailable;
    }

    public static async Task<HostServiceReadiness> Read(Options options)
    {
        if (!options.Packaged || options.Platform != "win32" || options.Signal.IsCancellationRequested)
        {
            return HostServiceReadiness.Unavailable;
        }

        var resources = Path.GetFullPath(options.ResourcesPath);
        var file = Path.Combine(resources, "native", "aicoding-windows-helper.exe");
        try
        {
            // The caller's check sees the full resources path and the helper path; a false result
            // or a throw stops before anything is launched.
            if (!options.LocationReady(resources, file))
            {
                return HostServiceReadiness.Unavailable;
            }
        }
        catch
        {
            return HostServiceReadiness.Unavailable;
        }

        try
        {
            // RunQuery, when set, replaces ExecFile.
            var result = await (options.RunQuery ?? ExecFile)(
                file,
                ["host-service-readiness"],
                new QueryOptions { Environment = options.SanitizedEnvironment(), Signal = options.Signal });
            // Stdout is parsed only if the run had no error, stderr is blank after trimming and
            // cancellation was not requested in the meantime.
            return result.Error is null && HostJs.Trim(result.Stderr) == "" && !options.Signal.IsCancellationRequested
                ? Parse(result.Stdout)
                : HostServiceReadiness.Unavailable;
        }
        catch
        {
            return HostServiceReadiness.Unavailable;
        }
    }

    public static async Task<QueryResult> ExecFile(string file, IReadOnlyList<string> args, QueryOptions options)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // Clearing first means the child gets only the variables from options.Environment, none
        // inherited from this process.
        start.Environment.Clear();
        foreach (var (key, value) in options.Environment)
        {
            start.Environment[key] = value;
        }

        // A failed start throws here, outside the try, so it reaches the caller; Read catches it.
        using var process = Process.Start(start) ?? throw new InvalidOperationException("spawn-failed");
        try
        {
            // Closing stdin right away gives the helper end-of-input.
            process.StandardInput.Close();
        }
        catch
        {
        }
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(options.Signal);
        // Timeout is 2000, applied as milliseconds; the linked source also follows the caller's
        // signal.
        cancel.CancelAfter(options.Timeout);
        try
        {
            async Task<string> ReadCappedAsync(Stream stream)
            {
                using var buffer = new MemoryStream();
                var chunk = new byte[1024];
                while (true)
                {
                    var count = await stream.ReadAsync(chunk, cancel.Token);
                    if (count == 0)
                    {
                        break;
                    }
                    buffer.Write(chunk, 0, count);
                    // The cap is checked after each chunk, so 1024 bytes in total pass and a
                    // 1025th byte throws.
                    if (buffer.Length > options.MaxBuffer)
                    {
                        throw new IOException("maxBuffer");
                    }
                }
                // Decoding once at the end keeps multi-byte characters that span chunks intact.
                return Encoding.UTF8.GetString(buffer.ToArray());
            }

            // Both streams are drained concurrently before waiting for exit, so the child cannot
            // stall on a full pipe.
            var stdout = ReadCappedAsync(process.StandardOutput.BaseStream);
            var stderr = ReadCappedAsync(process.StandardError.BaseStream);
            await process.WaitForExitAsync(cancel.Token);
            var output = await stdout;
            var error = await stderr;
            // A nonzero exit code is reported as an error, but the captured output is still
            // returned.
            return new QueryResult(
                process.ExitCode == 0 ? null : new InvalidOperationException("exit-code"),
                output,
                error);
        }
        catch (Exception error)
        {
            try
            {
                // Timeout, cancellation, the buffer cap or a read failure all end here, killing
                // the helper and returning the exception with empty output.
                process.Kill();
            }
            catch
            {
            }
            return new QueryResult(error, "", "");
        }
    }

    public sealed record QueryResult(Exception? Error, string Stdout, string Stderr);

    public sealed class QueryOptions
    {
        public required IReadOnlyDictionary<string, string> Environment { get; init; }
        public CancellationToken Signal { get; init; }
        public bool WindowsHide => true;
        public bool Shell => false;
        public int Timeout => 2000;
        public int MaxBuffer => 1024;
    }

    public sealed class Options
    {
        public required bool Packaged { get; init; }
        public required string ResourcesPath { get; init; }
        public string Platform { get; init; } = "win32";
        public CancellationToken Signal { get; init; }
        /// <summary>
        /// Receives the resolved resources directory and helper path and decides whether the helper
        /// may be run.
        /// </summary>
        public required Func<string, string, bool> LocationReady { get; init; }
        public required Func<IReadOnlyDictionary<string, string>> SanitizedEnvironment { get; init; }
        public Func<string, IReadOnlyList<string>, QueryOptions, Task<QueryResult>>? RunQuery { get; init; }
    }
}
