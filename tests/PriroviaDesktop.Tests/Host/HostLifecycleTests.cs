using System.IO.Pipes;
using System.Text;
using Prirovia.Desktop.Host.Embedded;
using Xunit;

namespace Prirovia.Desktop.Tests.Host;

public class HostLifecycleTests
{
    static async Task<string> Ended(Func<Stream, Task> parent)
    {
        using var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        using var child = new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle);
        var stopped = new TaskCompletionSource<string>();
        // Actions run inline. The first reason reported wins, because TrySetResult ignores later
        // calls.
        EmbeddedControllerLifecycle.Bind(child, action => action(), reason => stopped.TrySetResult(reason));
        await parent(pipe);
        return await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task TheParentEndsTheHostByShutdownFrameOrByClosingItsEnd()
    {
        Assert.Equal("shutdown-requested", await Ended(pipe => pipe.WriteAsync(Encoding.UTF8.GetBytes("{\"version\":1,\"operation\":\"shutdown\"}\n")).AsTask()));
        // Disposing the write end gives end of stream, which reads as parent-closed.
        Assert.Equal("parent-closed", await Ended(pipe => { pipe.Dispose(); return Task.CompletedTask; }));
        // An unknown operation ends the host as invalid-frame; it is not ignored.
        Assert.Equal("invalid-frame", await Ended(pipe => pipe.WriteAsync(Encoding.UTF8.GetBytes("{\"version\":1,\"operation\":\"restart\"}\n")).AsTask()));
    }
}
