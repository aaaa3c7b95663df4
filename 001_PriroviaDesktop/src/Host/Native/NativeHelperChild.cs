using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Native;

/// <summary>
/// A helper failure. Code carries the process-level cause (for example "ENOENT" or "ETIMEDOUT"),
/// and Syntax marks a reply that was not valid JSON.
/// </summary>
public class NativeHelperException : Exception
{
    public NativeHelperException(string message, string? code = null, bool json = false) : base(message)
    {
        Code = code;
        Syntax = json;
    }

    public string? Code { get; }
    public bool Syntax { get; }
}

/// <summary>The helper was stopped or its permission retired; never answered by a one-shot run.</summary>
public sealed class NativeHelperStoppedException(string message) : NativeHelperException(message);

public sealed class NativeHelperOptions
{
    public Func<string, INativeHelperChild>? Start { get; init; }
    public Func<string, IReadOnlyList<string>, Task<JsonObject>>? OneShot { get; init; }
    public int? TimeoutMs { get; init; }
    public Action<INativeHelperChild>? Terminate { get; init; }
    /// <summary>A replacement child waits until the terminated one has exited.</summary>
    public bool? WaitForExit { get; init; }
}

/// <summary>
/// Observes one helper child until it exits, so shutdown can wait for every helper it started.
/// </summary>
public sealed class PrivateChildRetirement
{
    readonly TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    PrivateChildRetirement() { }

    public Task Exited => exited.Task;

    public static PrivateChildRetirement Track(INativeHelperChild child)
    {
        var retirement = new PrivateChildRetirement();
        child.Exit += _ => retirement.exited.TrySetResult();
        child.Close += _ => retirement.exited.TrySetResult();
        if (child.HasExited) retirement.exited.TrySetResult();
        return retirement;
    }

    /// <summary>
    /// Waits up to the timeout; the child is not killed when it is still running.
    /// </summary>
    public async Task Wait(int timeoutMs)
    {
        if (await Task.WhenAny(exited.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != exited.Task)
            throw new InvalidOperationException("private-child-retirement-unconfirmed");
    }
}

/// <summary>
/// The helper as a child process: stdout is read as UTF-8 lines, stderr as text chunks, and stdin
/// takes writes in call order. Exit is raised when the process ends and Close once its output has
/// also ended.
/// </summary>
public sealed class ProcessHelperChild : INativeHelperChild
{
    readonly ProcessStartInfo info;
    readonly object gate = new();
    Process? process;
    Task writes = Task.CompletedTask;
    bool inputEnded;

    public ProcessHelperChild(string executable, IReadOnlyList<string> arguments)
    {
        info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
    }

    public int? ExitCode { get; private set; }
    public bool HasExited => ExitCode != null;
    public bool HasPid => process != null;
    public event Action<string>? StdoutLine;
    public event Action<string>? StderrData;
    public event Action<Exception>? StdinError;
    public event Action<Exception>? Error;
    public event Action<int?>? Exit;
    public event Action<int?>? Close;

    public void Begin()
    {
        Process started;
        try { started = Process.Start(info) ?? throw new NativeHelperException("spawn failed", "ENOENT"); }
        catch (Exception error)
        {
            Error?.Invoke(error is System.ComponentModel.Win32Exception ? new NativeHelperException(error.Message, "ENOENT") : error);
            return;
        }
        process = started;
        var stdout = Task.Run(async () =>
        {
            try
            {
                while (await started.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line) StdoutLine?.Invoke(line);
            }
            catch { }
        });
        var stderr = Task.Run(async () =>
        {
            var chunk = new char[4096];
            try
            {
                int count;
                while ((count = await started.StandardError.ReadAsync(chunk).ConfigureAwait(false)) > 0)
                    StderrData?.Invoke(new string(chunk, 0, count));
            }
            catch { }
        });
        _ = Task.Run(async () =>
        {
            await started.WaitForExitAsync().ConfigureAwait(false);
            ExitCode = started.ExitCode;
            Exit?.Invoke(ExitCode);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            Close?.Invoke(ExitCode);
        });
    }

    public void Write(string text, Action<Exception> done)
    {
        lock (gate)
        {
            if (process is not { } target || inputEnded)
            {
                done(new NativeHelperException("write after end", "ERR_STREAM_WRITE_AFTER_END"));
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            writes = writes.ContinueWith(async _ =>
            {
                try
                {
                    await target.StandardInput.BaseStream.WriteAsync(bytes).ConfigureAwait(false);
                    await target.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    StdinError?.Invoke(error);
                    done(error);
                    return;
                }
                done(null!);
            }, TaskScheduler.Default).Unwrap();
        }
    }

    public void Kill()
    {
        try { process?.Kill(); } catch { }
    }

    public void EndInput()
    {
        lock (gate)
        {
            if (process is not { } target || inputEnded) return;
            inputEnded = true;
            // Stdin closes after the queued writes, so the helper reads the whole prefix first.
            writes = writes.ContinueWith(_ =>
            {
                try { target.StandardInput.Close(); } catch { }
            }, TaskScheduler.Default);
        }
    }
}
