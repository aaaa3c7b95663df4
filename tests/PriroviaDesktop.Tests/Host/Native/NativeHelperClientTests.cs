using Prirovia.Desktop.Host.Native;
using Xunit;

namespace Prirovia.Desktop.Tests.Host.Native;

public class NativeHelperClientTests
{
    [Fact]
    public async Task RequestsOnAnExitedHelperFailWhenTheNextRequestStartsItsReplacement()
    {
        // Each start adds a new Child, so the count shows how many helpers were started.
        var children = new List<Child>();
        var client = new NativeHelperClient("helper", new NativeHelperOptions
        {
            Start = _ => { var child = new Child(); children.Add(child); return child; }
        });
        var first = client.Run(["power-dispatch", "restart"]);
        // The helper exits, and the next request arrives before its exit event is handled.
        children[0].ExitCode = 1;
        _ = client.Run(["power-dispatch", "restart"]);
        // The second request finds the helper gone and starts a replacement.
        Assert.Equal(2, children.Count);
        var error = await Assert.ThrowsAsync<NativeHelperException>(() => first.WaitAsync(TimeSpan.FromSeconds(2)));
        // The failure carries the dead helper's exit code.
        Assert.Equal("Native helper exited (1).", error.Message);
        client.Stop();
    }

    /// <summary>A helper child that takes every request and answers none.</summary>
    private sealed class Child : INativeHelperChild
    {
        public int? ExitCode { get; set; }
        public bool HasExited => ExitCode != null;
        public bool HasPid => true;
        public event Action<string> StdoutLine { add { } remove { } }
        public event Action<string> StderrData { add { } remove { } }
        public event Action<Exception> StdinError { add { } remove { } }
        public event Action<Exception> Error { add { } remove { } }
        public event Action<int?> Exit { add { } remove { } }
        public event Action<int?> Close { add { } remove { } }
        public void Begin() { }
        public void Write(string text, Action<Exception> done) { }
        public void Kill() { }
        public void EndInput() { }
    }
}
