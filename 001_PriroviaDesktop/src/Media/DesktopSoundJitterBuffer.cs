namespace Prirovia.Desktop.Media;

using System;
using System.Collections.Generic;
using System.Linq;
using Prirovia.Desktop.Session;

// Sound jitter buffer keyed by packet sequence. Next() yields one frame per
// poll: silence while buffering or after an underrun, the next packet, or a
// concealment request when a short gap is found.
// BurstFrames bounds the queue; MaxConceal is the longest gap concealed before
// jumping ahead; MaxNetworkTarget caps growth of the target after underruns.
public sealed class DesktopSoundJitterBuffer
{
    public const int MinDepth = 2;
    public const int MaxDepth = 8;
    public const int BurstFrames = 12;
    public const int MaxConceal = 3;
    public const int MaxNetworkTarget = 6;
    public const int AdjustFrames = 25;

    private int target = MinDepth;
    private readonly Dictionary<long, DesktopSoundPacket> packets = new();
    private long? next;
    private bool playing;
    private int syncFrames;
    private int depthSamples;
    private int framesSinceUnderrun;
    private double depthSum;
    private bool underrunPending;
    public int Target => target;
    public bool Playing => playing;
    public int Underruns { get; private set; }
    public int Buffered => packets.Count;
    public int Inserted { get; private set; }
    public int Skipped { get; private set; }
    // Extra depth requested for sound/video sync, clamped to 0..MaxDepth.
    public double SyncFrames
    {
        get => syncFrames;
        set => syncFrames = double.IsFinite(value)
            ? (int)Math.Max(0, Math.Min(MaxDepth, JsNumber.Round(value))) : 0;
    }

    public int DesiredDepth => Math.Max(MinDepth, Math.Min(MaxDepth, Math.Max(target, syncFrames)));

    private long? First()
    {
        long? first = null;
        foreach (var key in packets.Keys)
        {
            if (first == null || key < first) first = key;
        }

        return first;
    }

    public void Push(DesktopSoundPacket packet)
    {
        // Packets older than the next sequence to play arrive too late and are dropped, and a
        // repeated sequence keeps the first copy.
        if (next is { } n && packet.Sequence < n) return;
        if (packets.ContainsKey(packet.Sequence)) return;
        packets[packet.Sequence] = packet;
        // Past BurstFrames the oldest packets are trimmed so only DesiredDepth newest remain, for
        // example 13 packets with depth 2 keeps the top 2.
        if (packets.Count <= BurstFrames) return;
        var keys = packets.Keys.OrderBy(key => key).ToArray();
        foreach (var key in keys.Take(Math.Max(0, keys.Length - DesiredDepth)))
            packets.Remove(key);
        // Trimming may have removed the wanted packet, so playback resumes at the oldest survivor.
        if (playing) next = First();
    }

    // Returns DesktopSoundFrame.Silence while buffering or at an underrun,
    // a packet frame with the next payload, or DesktopSoundFrame.Conceal
    // when the decoder should conceal a missing frame.
    public DesktopSoundFrame Next()
    {
        if (!playing)
        {
            var first = First();
            var firstPacket = first.HasValue && packets.TryGetValue(first.Value, out var packet)
                ? packet
                : null;
            if (first is not { } found || packets.Count < DesiredDepth || firstPacket == null)
                return DesktopSoundFrame.Silence;
            // Growing the target only when the first packet after an underrun is not marked Resume
            // keeps an intended pause from inflating the depth.
            if (underrunPending && !firstPacket.Resume)
                target = Math.Min(target + 1, MaxNetworkTarget);
            underrunPending = false;
            playing = true;
            next = found;
            depthSum = 0;
            depthSamples = 0;
        }
        // Reached only when playing with no next sequence; playback stops and buffering starts
        // again.
        if (next is not { } wanted) { playing = false; return DesktopSoundFrame.Silence; }
        depthSum += packets.Count;
        depthSamples++;
        if (depthSamples >= AdjustFrames)
        {
            // Every AdjustFrames polls the mean buffered depth is compared with
            // the desired depth: too shallow inserts a concealed frame, too deep
            // drops the oldest wanted packet.
            var average = depthSum / depthSamples;
            var desired = DesiredDepth;
            depthSum = 0;
            depthSamples = 0;
            if (average < desired - 0.5) { Inserted++; return DesktopSoundFrame.Conceal; }
            // Skipping needs at least two packets so the jump never empties the queue; the ±0.5
            // and +1.5 bands keep small swings from triggering.
            if (average > desired + 1.5 && packets.Count >= 2)
            {
                packets.Remove(wanted);
                wanted++;
                next = wanted;
                Skipped++;
            }
        }
        if (packets.Remove(wanted, out var ready))
        {
            next = wanted + 1;
            framesSinceUnderrun++;
            // After 1500 packets without an underrun the target steps back down by one, never
            // below MinDepth.
            if (framesSinceUnderrun >= 1500 && target > MinDepth)
            {
                target--;
                framesSinceUnderrun = 0;
            }
            return new DesktopSoundFrame("packet", ready.Opus);
        }
        // First() returns the lowest key here, which is the earliest packet after the gap.
        var highest = First();
        if (highest == null)
        {
            playing = false;
            Underruns++;
            underrunPending = true;
            framesSinceUnderrun = 0;
            return DesktopSoundFrame.Silence;
        }
        // A gap of up to MaxConceal frames is concealed one frame at a time; wider gaps jump
        // straight to the earliest buffered packet.
        if (highest - wanted <= MaxConceal)
        {
            next = wanted + 1;
            return DesktopSoundFrame.Conceal;
        }
        var jumped = packets[highest.Value];
        packets.Remove(highest.Value);
        next = highest.Value + 1;
        return new DesktopSoundFrame("packet", jumped.Opus);
    }

    /// <summary>
    /// Underruns, Inserted, Skipped and framesSinceUnderrun are left unchanged here.
    /// </summary>
    public void Reset()
    {
        packets.Clear();
        next = null;
        playing = false;
        underrunPending = false;
        target = MinDepth;
        depthSum = 0;
        depthSamples = 0;
    }
}
