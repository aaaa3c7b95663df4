namespace Prirovia.Desktop.Media;

/// <summary>
/// Answer to VideoDecoder.isConfigSupported; settles to false on failure.
/// </summary>
public sealed class DecoderSupport
{
    /// <summary>Precheck (avc1.42e033) for anything at or below 1440p.</summary>
    public static readonly DecoderConfig Precheck = new("avc1.42e033", 2560, 1440, true, "prefer-hardware");
    /// <summary>Precheck (avc1.42e034) for 4K, engaged on a 3840 px announcement.</summary>
    public static readonly DecoderConfig UhdPrecheck = new("avc1.42e034", 3840, 2160, true, "prefer-hardware");
    public const string Level51 = "42e033", Level52 = "42e034";

    /// <summary>
    /// The shared answers are static across all instances, and both dictionaries are guarded by the
    /// one SharedLock.
    /// </summary>
    private static readonly Dictionary<string, Kept> Shared = new();
    private static readonly object SharedLock = new();
    // The last check per key.
    private readonly Dictionary<string, Task<DecoderSupportResult>> attempt = new();
    private IDecoderCapabilities caps;

    public DecoderSupport(IDecoderCapabilities capabilities) => caps = capabilities;

    /// <summary>Forget shared answers only so a later request can re-check.</summary>
    public static void ClearShared()
    {
        lock (SharedLock) Shared.Clear();
    }

    public static DecoderConfig AnswerConfig(string codec) => new(codec, null, null, true, "prefer-hardware");

    /// <summary>H.265 proof at the renegotiated coded size: 2560x1440 below 4K.</summary>
    public static DecoderConfig HevcProbeConfig(int tier, string level)
    {
        string band = tier == 0 ? "L" : "H";
        return AnswerConfig("hev1.1.6." + band + "153.B0") with
        {
            CodedWidth = level == Level52 ? 3840 : 2560,
            CodedHeight = level == Level52 ? 2160 : 1440
        };
    }

    /// <summary>Async answer for a config; shared answers outlive this instance unless they failed.</summary>
    public Task<DecoderSupportResult> Query(DecoderConfig config, bool shared = false)
    {
        string key = config.Key();
        Task<DecoderSupportResult>? answer;
        lock (SharedLock)
        {
            // An answer already kept by this instance comes first, and the shared cache is
            // consulted only for shared queries.
            if (!attempt.TryGetValue(key, out answer) && shared && Shared.TryGetValue(key, out Kept? kept))
            {
                attempt[key] = answer = kept.Task!;
                return answer;
            }
            if (answer is null)
            {
                if (shared)
                {
                    // The entry is registered before the check starts, so concurrent shared
                    // queries for the same key join one check.
                    Kept entry = new();
                    Shared[key] = entry;
                    answer = entry.Task = SettleAsync(key, config, entry);
                }
                else
                {
                    answer = Settle(config);
                }
            }
            attempt[key] = answer;
        }
        return answer;
    }

    // A failed check must not poison the shared cache: evict the same entry before the answer completes.
    private async Task<DecoderSupportResult> SettleAsync(string key, DecoderConfig config, Kept entry)
    {
        DecoderSupportResult result = await Settle(config);
        lock (SharedLock)
            if (result.Error is not null && Shared.TryGetValue(key, out Kept? current) && ReferenceEquals(current, entry))
                Shared.Remove(key);
        return result;
    }

    private async Task<DecoderSupportResult> Settle(DecoderConfig config)
    {
        // Any failure settles to unsupported with the error attached; the task itself never
        // faults.
        try { return new(await caps.IsConfigSupportedAsync(config), null); }
        catch (Exception error) { return new(false, error); }
    }

    /// <summary>Drop this decoder's cache only.</summary>
    public void Clear()
    {
        lock (SharedLock) attempt.Clear();
    }

    /// <summary>Apply-time proof at the announced size; rejection throws and 2560 wins.</summary>
    public async Task<string> ReceiveProfileAsync(bool uhd)
    {
        DecoderSupportResult precheck = await Query(Precheck);
        // The base precheck's error is rethrown, and a false answer fails negotiation outright.
        if (precheck.Error is not null) throw precheck.Error;
        if (!precheck.Supported) throw new InvalidOperationException("kernel-peer-decoder-unsupported");
        if (!uhd) return Level51;
        DecoderSupportResult uhdPrecheck = await Query(UhdPrecheck);
        // A 4K check that fails or errors falls back to level 5.1 rather than throwing.
        return uhdPrecheck.Error is null && uhdPrecheck.Supported ? Level52 : Level51;
    }

    /// <summary>Tiers whose H.265 probe at the level is supported.</summary>
    public async Task<IReadOnlyList<int>> HevcTiersAsync(string level)
    {
        int[] tiers = [0, 1];
        // Both tiers are probed concurrently; the results keep tier order, so index i matches
        // tiers[i].
        DecoderSupportResult[] checks = await Task.WhenAll(tiers.Select(tier => Query(HevcProbeConfig(tier, level), true)));
        return new ReadOnlyListView<int>(tiers.Where((_, i) => checks[i].Error is null && checks[i].Supported).ToList());
    }

    /// <summary>Prefetch every answer a possible negotiation asks for.</summary>
    public void Overlap(bool uhd, bool hevc)
    {
        // These results are discarded; they only warm the per-instance and shared caches for later
        // queries.
        _ = Query(Precheck);
        _ = Query(AnswerConfig("avc1." + Level51));
        if (uhd) _ = Query(UhdPrecheck);
        if (!hevc) return;
        // Under UHD both levels are probed, because the apply-time check may still fall back to
        // 5.1.
        foreach (string level in uhd ? (string[])[Level52, Level51] : [Level51])
            foreach (int tier in (int[])[0, 1]) _ = Query(HevcProbeConfig(tier, level), true);
    }

    private sealed class Kept { public Task<DecoderSupportResult>? Task; }
}
