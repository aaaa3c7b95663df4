namespace Prirovia.Desktop.Protocol;

/// <summary>
/// The services' time as this machine last learned it: the local wall clock plus the offset that
/// <see cref="ServerClockHandler"/> reads from the Date header of the services' responses.
/// </summary>
public sealed class ServerClock
{
    /// <summary>The Date header carries whole seconds, so a smaller difference is no offset.</summary>
    public const double ResolutionMs = 2_000;
    /// <summary>An offset this large is reported as a skewed local clock; signed signal messages
    /// tolerate 30 s.</summary>
    public const double SkewThresholdMs = 30_000;

    private readonly Lock gate = new();
    private double offsetMs;

    public static ServerClock Shared { get; } = new();

    /// <summary>Server time in Unix milliseconds.</summary>
    public static double NowMs() => SystemClock.Instance.NowMs() + Shared.OffsetMs;

    public double OffsetMs
    {
        get { lock (gate) return offsetMs; }
    }

    public bool SkewDetected => Math.Abs(OffsetMs) >= SkewThresholdMs;

    /// <summary>Raised when <see cref="SkewDetected"/> changes.</summary>
    public event Action? SkewChanged;

    /// <summary>Records the server's time as seen at the given local time.</summary>
    public void Observe(double serverMs, double localMs)
    {
        var next = serverMs - localMs;
        if (Math.Abs(next) < ResolutionMs) next = 0;
        bool changed;
        lock (gate)
        {
            changed = Math.Abs(offsetMs) >= SkewThresholdMs != Math.Abs(next) >= SkewThresholdMs;
            offsetMs = next;
        }
        if (changed) SkewChanged?.Invoke();
    }
}
