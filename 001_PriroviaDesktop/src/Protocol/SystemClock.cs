using System.Diagnostics;

namespace Prirovia.Desktop.Protocol;

/// <summary>The machine's own clock: Unix wall time and a monotonic clock for intervals.</summary>
public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new();

    private SystemClock()
    {
    }

    public double NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public double MonotonicMs() => Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;

    /// <summary>A negative delay waits for nothing, as a timer would.</summary>
    public Task Delay(double milliseconds, CancellationToken cancellation = default)
        => Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)), cancellation);
}
