/*
 * Starts an executable with no window and with stdin, stdout and stderr redirected, exposing the
 * raw streams and a task for the exit code. Arguments go through ArgumentList, so each reaches the
 * child as one argument without manual quoting. Kill swallows failures, leaving Exited to report
 * termination.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace Prirovia.Desktop.Host.WindowsService;

public sealed class ProcessPrivateChild : IPrivateChild
{
    private readonly Process process;

    public ProcessPrivateChild(string executable, params string[] arguments)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        process = Process.Start(info) ?? throw new InvalidOperationException("private-child-spawn-failed");
        // The exit wait begins at construction, so Exited is set before any caller can read it.
        Exited = WaitExit();
    }

    private async Task<int> WaitExit()
    {
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    public Stream Stdin => process.StandardInput.BaseStream;
    public Stream Stdout => process.StandardOutput.BaseStream;
    public Stream Stderr => process.StandardError.BaseStream;
    public Task<int> Exited { get; }
    public void Kill()
    {
        try { process.Kill(); }
        catch { /* Exited remains the observed lifecycle. */ }
    }
}
