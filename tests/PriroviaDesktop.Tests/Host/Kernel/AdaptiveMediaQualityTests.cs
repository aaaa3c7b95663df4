using Prirovia.Desktop.Host.Kernel;
using Xunit;

namespace Prirovia.Desktop.Tests.Host.Kernel;

public class AdaptiveMediaQualityTests
{
    private static readonly AdaptiveMediaSample Clean = new(50_000_000, 0, 0.05, "none", null, null, false);

    [Fact]
    public void LadderClimbsOnHeldCleanTimeAndStepsDownOnCongestion()
    {
        var engine = new AdaptiveMediaQuality(2160, 60, null, false, 0);
        Assert.Equal(new AdaptiveMediaLevel("1080p", 30), engine.Current);
        // Clean samples climb one rung only after the settle time and the up hold.
        var (at, level) = Run(engine, Clean, 0);
        Assert.Equal(new AdaptiveMediaLevel("1080p", 60), level);
        Assert.InRange(at, 26_000, 30_000);
        // Loss at the congested level steps down once it repeats; here it fails the probe of the
        // rung just reached, so the climb then waits out the backoff.
        (at, level) = Run(engine, Clean with { LossFraction = 0.12 }, at);
        Assert.Equal(new AdaptiveMediaLevel("1080p", 30), level);
        Assert.Equal("loss", engine.LastReason);
        Assert.Equal(1, engine.EarlyFailures);
        var (climbedAt, _) = Run(engine, Clean, at);
        Assert.True(climbedAt - at >= 40_000);
        // Severe loss steps down at the first judged sample.
        var severeFrom = climbedAt;
        (at, level) = Run(engine, Clean with { LossFraction = 0.3 }, severeFrom);
        Assert.Equal(new AdaptiveMediaLevel("1080p", 30), level);
        Assert.True(at - severeFrom <= 8_000);
    }

    [Fact]
    public void HeldSaturationRetriesAFailedRungInsideItsMemoryWindow()
    {
        var engine = new AdaptiveMediaQuality(2160, 60, null, false, 0);
        // 18 Mbit/s fills 2k60 but is short of what 4k60 needs, so the climb to 4k60 fails early.
        var link = Clean with { EstimateBps = 18_000_000 };
        var (at, level) = (0.0, (AdaptiveMediaLevel?)null);
        for (var step = 0; step < 3; step++) (at, level) = Run(engine, link, at);
        Assert.Equal(new AdaptiveMediaLevel("4k", 60), level);
        (at, level) = Run(engine, link, at);
        Assert.Equal(new AdaptiveMediaLevel("2k", 60), level);
        // Saturation held past the backoff earns the retry before the two-minute memory ends.
        var (retriedAt, retried) = Run(engine, link, at);
        Assert.Equal(new AdaptiveMediaLevel("4k", 60), retried);
        Assert.True(retriedAt - at < 100_000);
    }

    [Fact]
    public void SamplesWithoutDeliveryFeedbackNeverMoveTheLadder()
    {
        var engine = new AdaptiveMediaQuality(2160, 60, null, false, 0);
        var blind = new AdaptiveMediaSample(1, null, null, "none", null, null, false) { NetworkEstimate = false };
        Assert.Null(Run(engine, blind, 0, 120_000).Level);
        Assert.Equal(new AdaptiveMediaLevel("1080p", 15), Run(engine, blind with { NetworkEstimate = true }, 120_000).Level);
    }

    /// <summary>Feeds one sample a second until the engine moves, for at most two minutes.</summary>
    private static (double At, AdaptiveMediaLevel? Level) Run(AdaptiveMediaQuality engine, AdaptiveMediaSample sample, double from, double span = 120_000)
    {
        for (var now = from + 1000; now <= from + span; now += 1000)
            if (engine.Observe(sample, now) is { } moved) return (now, moved);
        return (from + span, null);
    }
}
