using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Tests.Host;

internal static class HostTestLoop
{
    /// <summary>Runs the call on the loop thread, where the channels post their work.</summary>
    public static Task<T> On<T>(this MediaLoop loop, Func<Task<T>> call)
    {
        var started = new TaskCompletionSource<Task<T>>();
        loop.Post(_ => started.SetResult(call()), null);
        return started.Task.Unwrap();
    }
}
