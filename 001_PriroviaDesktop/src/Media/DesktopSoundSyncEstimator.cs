namespace Prirovia.Desktop.Media;

using System;

// Smoothed delays of the host and receiver sound and video paths; their
// difference positions sound relative to video.
public sealed class DesktopSoundSyncEstimator
{
    public const double FrameMs = 20;
    public const double LeadMs = 10;
    // Used until a host video delay has been observed.
    public const double DefaultHostVideoMs = 25;
    public const double Alpha = 0.25;

    private double? hostAudio, hostVideo, receiverVideo, audioOutput;

    private static double? Smooth(double? current, double sample)
    {
        // Samples that are not finite, negative or above 5000 ms are ignored, so a single bad
        // reading cannot move the estimate.
        if (!double.IsFinite(sample) || sample < 0 || sample > 5000) return current;
        // The first sample is taken as is; later ones move a quarter of the way, so 40 then 80
        // gives 50.
        return current is { } value ? value + (sample - value) * Alpha : sample;
    }

    public void UpdateHost(DesktopSoundSyncHint hint)
    {
        hostAudio = Smooth(hostAudio, hint.AudioHostDelayMs);
        // A zero video delay is not a measurement and must not erase the
        // delay already learned.
        if (hint.VideoHostDelayMs > 0)
            hostVideo = Smooth(hostVideo, hint.VideoHostDelayMs);
    }

    public void UpdateReceiverVideo(double ms) => receiverVideo = Smooth(receiverVideo, ms);
    public void UpdateAudioOutput(double ms) => audioOutput = Smooth(audioOutput, ms);

    // Video path delay minus sound path delay; null until the receiver video
    // delay is known.
    public double? VideoLeadMs
    {
        get
        {
            if (receiverVideo is not { } video) return null;
            var videoGlass = (hostVideo ?? DefaultHostVideoMs) + video;
            // Unknown sound delays count as zero, which makes the video lead larger.
            var soundGlass = (hostAudio ?? 0) + (audioOutput ?? 0);
            return videoGlass - soundGlass;
        }
    }

    // Frames of sound delay needed to follow video, never negative.
    public int SyncFrames
    {
        get
        {
            if (VideoLeadMs is not { } lead) return 0;
            // For example a 35 ms lead plus the 10 ms LeadMs is 45 ms, and rounding up over 20 ms
            // frames gives 3.
            return (int)Math.Max(0, Math.Ceiling((lead + LeadMs) / FrameMs));
        }
    }
}
