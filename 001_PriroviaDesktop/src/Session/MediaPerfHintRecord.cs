namespace Prirovia.Desktop.Session;

/// Remembers how many sessions ignored the performance hint and until when the hint stays muted.
public readonly record struct MediaPerfHintRecord(int IgnoredSessions, double? MutedUntilMs)
{
    /// <summary>
    /// No sessions ignored yet and no mute in effect.
    /// </summary>
    public static readonly MediaPerfHintRecord Start = new(0, null);
}
