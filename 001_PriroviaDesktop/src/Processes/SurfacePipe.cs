using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Prirovia.Desktop.Processes;

/// <summary>
/// The named pipe a surface process uses to reach the resident. The resident listens before it
/// spawns the surface, hands the surface the pipe name on its command line and a one-time secret
/// on its stdin, and admits only that process presenting that secret as its first frame.
/// </summary>
public static partial class SurfacePipe
{
    public const int SecretBytes = 32;

    [GeneratedRegex("^prirovia-surface-[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();

    public static string NewName() => "prirovia-surface-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static bool ValidName(string name) => NamePattern().IsMatch(name);

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);

    /// <summary>One pipe instance, reachable by the current user only.</summary>
    public static SurfacePipeServer Listen(string name) =>
        ValidName(name)
            ? new(new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            : throw new SurfacePipeException("surface-pipe-name-invalid");

    /// <summary>The surface side: connects, checks that the resident named on the command line
    /// serves the pipe, and presents the secret.</summary>
    public static async Task<SurfaceChannel> ConnectAsync(string name, int parentProcessId, byte[] secret, TimeSpan timeout)
    {
        if (!ValidName(name)) throw new SurfacePipeException("surface-pipe-name-invalid");
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds).ConfigureAwait(false);
            if (!Win32.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != parentProcessId)
                throw new SurfacePipeException("surface-pipe-peer");
            var channel = new SurfaceChannel(pipe, parentProcessId);
            await channel.SendAsync(SurfaceChannel.Frame(secret)).ConfigureAwait(false);
            return channel;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>A listening surface pipe that admits one surface.</summary>
public sealed class SurfacePipeServer(NamedPipeServerStream pipe) : IDisposable
{
    /// <summary>Waits for the surface; the client must be the given process and present the
    /// secret within the timeout, or admission fails.</summary>
    public async Task<SurfaceChannel> AcceptAsync(int processId, byte[] secret, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            await pipe.WaitForConnectionAsync(cancel.Token).ConfigureAwait(false);
            if (!Win32.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client) || client != processId)
                throw new SurfacePipeException("surface-pipe-peer");
            var channel = new SurfaceChannel(pipe, processId);
            var proof = await channel.ReadFrameAsync(secret.Length, cancel.Token).ConfigureAwait(false);
            if (proof is null || !CryptographicOperations.FixedTimeEquals(proof, secret))
                throw new SurfacePipeException("surface-pipe-secret");
            return channel;
        }
        catch (OperationCanceledException)
        {
            throw new SurfacePipeException("surface-pipe-timeout");
        }
    }

    public void Dispose() => pipe.Dispose();
}
