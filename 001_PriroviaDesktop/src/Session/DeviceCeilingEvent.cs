namespace Prirovia.Desktop.Session;

/// What the pacing loop feeds the ladder: a receiver report with its feedback, a host report
/// with its overload flag and current height and frame rate, or a tick that carries neither.
public sealed record DeviceCeilingEvent(
    double AtMs,
    string Kind,
    MediaReceiverFeedback? Feedback = null,
    bool Overloaded = false,
    int Height = 0,
    int Fps = 0)
{
    // Builders for the pacing loop — one per kind of event.
    public static DeviceCeilingEvent Receiver(double at, MediaReceiverFeedback? feedback) => new(at, "receiver", feedback);

    /// <summary>
    /// Host events carry no receiver feedback; height and fps report the host's current output, and
    /// the overload flag drives host-caused steps.
    /// </summary>
    public static DeviceCeilingEvent Host(double at, bool overloaded, int height, int fps) => new(at, "host", null, overloaded, height, fps);

    /// <summary>
    /// A tick has no feedback or overload, so the ladder only advances its timers on it.
    /// </summary>
    public static DeviceCeilingEvent Tick(double at) => new(at, "tick");
}
