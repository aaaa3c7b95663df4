/*
 * Watches a parent's input stream on a background task for one newline-terminated shutdown frame
 * of at most 64 bytes. It reports at most once, through the posted stop callback, why the
 * lifecycle ended. The returned action suppresses any later report.
 */
using System.Text;

namespace Prirovia.Desktop.Host.Embedded;

public static class EmbeddedControllerLifecycle
{
    public const string Argument = "--embedded-controller-lifecycle";
    public static Action Bind(Stream input, Action<Action> post, Action<string> stop)
    {
        int ended = 0;
        _ = Task.Run(async () =>
        {
            var buffer = new List<byte>();
            var chunk = new byte[64];
            void End(string reason)
            {
                // The exchange lets only the first caller report, even when the read loop, the
                // catch and the returned action race.
                if (Interlocked.Exchange(ref ended, 1) != 0) return;
                post(() => stop(reason));
            }
            try
            {
                while (Volatile.Read(ref ended) == 0)
                {
                    int count = await input.ReadAsync(chunk);
                    // End of stream with bytes already buffered means a truncated frame.
                    if (count == 0) { End(buffer.Count > 0 ? "invalid-frame" : "parent-closed"); return; }
                    if (count + buffer.Count > 64) { End("invalid-frame"); return; }
                    buffer.AddRange(chunk.AsSpan(0, count).ToArray());
                    if (buffer.Contains(10))
                    { End(buffer.SequenceEqual(Encoding.UTF8.GetBytes("{\"version\":1,\"operation\":\"shutdown\"}\n")) ? "shutdown-requested" : "invalid-frame"); return; }
                }
            }
            catch { End("pipe-error"); }
        });
        return () => Interlocked.Exchange(ref ended, 1);
    }
}
