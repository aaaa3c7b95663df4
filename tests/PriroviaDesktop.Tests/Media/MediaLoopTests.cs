using Prirovia.Desktop.Media;
using Xunit;

namespace Prirovia.Desktop.Tests.Media;

public class MediaLoopTests
{
    [Fact]
    public async Task WorkAfterDisposeFailsInsteadOfHanging()
    {
        var loop = new MediaLoop("dispose-test");
        loop.Dispose();
        var work = loop.Invoke(() => 1);
        // The five-second cap turns a hang into a failed assertion rather than a stuck run.
        Assert.Same(work, await Task.WhenAny(work, Task.Delay(5000)));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => work);
    }
}
