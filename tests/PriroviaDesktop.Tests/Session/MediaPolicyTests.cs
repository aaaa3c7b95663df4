using Prirovia.Desktop.Session;
using Xunit;

namespace Prirovia.Desktop.Tests.Session;

public class MediaPolicyTests
{
    [Fact]
    public void FrameRateAndBitrateAreClampedInOrder()
    {
        // Each entry in Limits names a cap that applied, in the order applied. Moving a clamp step
        // changes this list even when the final rate stays the same.
        Assert.Equal((60, "plan,host-display"), Fps(MediaPolicy.ResolveMediaFps(144, 100, false, null, true, 60)));
        Assert.Equal((90, "plan"), Fps(MediaPolicy.ResolveMediaFps(144, 100, false, 144, true, 60)));
        Assert.Equal((30, "plan,relay"), Fps(MediaPolicy.ResolveMediaFps(120, null, true, 144, false, 30)));
        var policy = SessionMediaPolicy.Default;
        // Without the relay flag, 4k at 60 fps resolves to 12000 and the relay value of 8000 is
        // ignored.
        Assert.Equal(new MediaBitrateCap(12000, false), MediaPolicy.ResolveMediaBitrateCap("standard", null, "4k", 60, false, 8000, policy));
        // With the relay flag, 8000 is below the 12000 plan rate, so it becomes the cap and the
        // flag reports it.
        Assert.Equal(new MediaBitrateCap(8000, true), MediaPolicy.ResolveMediaBitrateCap("standard", null, "4k", 60, true, 8000, policy));
        // A relay cap equal to the plan rate (4000 at 1080p 30 fps) leaves the flag false.
        Assert.Equal(new MediaBitrateCap(4000, false), MediaPolicy.ResolveMediaBitrateCap("standard", null, "1080p", 30, true, 4000, policy));
        // An out-of-range custom bitrate of 999999 is bounded to 50000.
        Assert.Equal(new MediaBitrateCap(50000, false), MediaPolicy.ResolveMediaBitrateCap("custom", 999999, "2k", 60, false, null, policy));
        // A 4k tier on a 2560×1080 display keys as 1080p.
        Assert.Equal("1080p", MediaPolicy.MediaTierKey("4k", 2560, 1080));
        // A 1440-line plan at 30 fps turns a 4k 60 fps request into 2k at 30.
        Assert.Equal(new KernelMediaRequest("2k", 30), RemoteMediaTier.PlanMediaRequest("4k", 60, new KernelMediaPlan(1440, 30)));
        Assert.Equal(new KernelMediaRequest("adaptive", 15), RemoteMediaTier.PlanMediaRequest("adaptive", 60, new KernelMediaPlan(2160, 24)));
    }

    static (int, string) Fps(MediaFpsResolution value) => (value.Fps, string.Join(",", value.Limits));

    /// <summary>
    /// Answers are dequeued one per send. A send beyond the given answers throws on the empty
    /// queue, so the answer count also fixes how many sends a request may make.
    /// </summary>
    static RemoteMediaTier.Request Tier(string tier, KernelTierState state, List<string> sent, params string[] answers)
    {
        var queue = new Queue<string>(answers);
        return new()
        {
            Tier = tier, MaxFps = 60, State = state, LegacyRetry = true, Wait = _ => Task.CompletedTask, IsCurrent = () => true,
            Send = profile => { sent.Add($"{profile.Quality}@{profile.MaxFps}"); return Task.FromResult(queue.Dequeue()); },
        };
    }

    [Fact]
    public async Task TierRequestsLearnWhatTheHostAccepts()
    {
        var state = new KernelTierState();
        var sent = new List<string>();
        // 4K without receiver support goes out as auto and carries the receiver notice.
        Assert.Equal(new KernelTierResult(true, "auto", "receiver"), await RemoteMediaTier.RequestTier(Tier("4k", state, sent, "ok")));
        // A busy host is asked once more; a named tier it takes proves tier support.
        Assert.Equal(new KernelTierResult(true, "1080p", null), await RemoteMediaTier.RequestTier(Tier("1080p", state, sent, "denied", "ok")));
        Assert.True(state.HostAcceptsTiers);
        // Silence to a named tier marks an old host and falls back to auto.
        state.ReceiverSupports4K = true;
        Assert.Equal(new KernelTierResult(true, "auto", "host"), await RemoteMediaTier.RequestTier(Tier("4k", state, sent, "no-reply", "ok")));
        Assert.False(state.HostAcceptsTiers);
        // Silence to adaptive falls back to the 1080p start, and the next request skips the probe.
        Assert.Equal(new KernelTierResult(true, "1080p", "adaptive-host"), await RemoteMediaTier.RequestTier(Tier("adaptive", state, sent, "no-reply", "ok")));
        Assert.Equal(new KernelTierResult(true, "1080p", "adaptive-host"), await RemoteMediaTier.RequestTier(Tier("adaptive", state, sent, "ok")));
        // Every profile sent by all five requests, retries included, in send order.
        Assert.Equal(["auto@60", "1080p@60", "1080p@60", "4k@60", "auto@60", "adaptive@60", "1080p@30", "1080p@30"], sent);
    }

    [Fact]
    public void DeviceCeilingStepsDownSpacedAndRestoresWithBackoff()
    {
        var perf = SessionMediaPerf.Default;
        var overloaded = new MediaReceiverFeedback("overloaded", "decode", 2160, 120);
        var state = MediaPerf.CeilingStart(perf);
        DeviceCeilingState At(double at, MediaReceiverFeedback feedback) =>
            state = MediaPerf.CeilingStep(state, DeviceCeilingEvent.Receiver(at, feedback), perf);
        // The first overload at 120 fps lowers frame rate first and keeps 2160 lines.
        Assert.Equal(new MediaDeviceCeiling(2160, 60), MediaPerf.CeilingOf(At(1000, overloaded)));
        // Four seconds later a second overload changes nothing, because steps are spaced.
        Assert.Equal(new MediaDeviceCeiling(2160, 60), MediaPerf.CeilingOf(At(5000, overloaded with { Fps = 60 })));
        // At 17000 ms the next overload lowers the height to 1440.
        Assert.Equal(new MediaDeviceCeiling(1440, 60), MediaPerf.CeilingOf(At(17000, overloaded with { Fps = 60 })));
        At(18000, new MediaReceiverFeedback("ok"));
        // Steady feedback since 18000 ms is not yet enough to restore.
        Assert.Equal(new MediaDeviceCeiling(1440, 60), MediaPerf.CeilingOf(At(600000, new MediaReceiverFeedback("ok"))));
        // Restores at 618000 ms, exactly 600000 ms after the first steady report at 18000.
        Assert.Equal(new MediaDeviceCeiling(2160, 60), MediaPerf.CeilingOf(At(618000, new MediaReceiverFeedback("ok"))));
        // A step soon after a restore doubles the wait before the next one.
        At(640000, overloaded with { Fps = 60 });
        // The step lands 22000 ms after the restore, so the wait doubles: 2 × 600000 = 1200000 ms.
        Assert.Equal((1440, 1_200_000.0), (MediaPerf.CeilingOf(state)!.Value.MaxVideoHeight, state.RetryWaitMs));
    }
}
