/*
 * Collects network-adapter and power facts from an IWakeSystem, picks the adapters usable as wake
 * targets, and turns the result into a readiness report and a JSON payload. Read calls Adapters,
 * PowerFacts and WakeArmedDevices, turning any exception into an empty list or unknown values,
 * then filters targets through Targets and builds four named checks. ExtrasResult serializes a
 * report into a version 1 "power.extras-result" object, recomputing each target's network and
 * broadcast.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Host.Power;

public sealed record WakeAdapter(string Mac, bool Wired, bool Wireless, bool Physical, bool Up, string? Address, int PrefixLength, string Description);

public sealed record WakePowerFacts(bool? SleepStates, bool? ModernStandby, bool? FastStartupOn);

public sealed record WakeInterface(string Address, string Broadcast);

public sealed record WakeReport(bool SleepSupported, IReadOnlyList<WakeAdapter> Targets, bool Relay, IReadOnlyList<KeyValuePair<string, string>> Checks)
{
    /// <summary>
    /// Gives "unsupported" with no targets and "ready" only when every check is "pass"; any "fail"
    /// or "unknown" gives "setup".
    /// </summary>
    public string Readiness => Targets.Count == 0
        ? "unsupported"
        : Checks.All(check => check.Value == "pass")
            ? "ready"
            : "setup";
}

public static class WakeInfo
{
    /// <summary>
    /// The prefix must be 8 to 30, and a broadcast must be computable from the derived network.
    /// </summary>
    public static bool IsTarget(WakeAdapter adapter) =>
        adapter.Physical &&
        adapter.Up &&
        (adapter.Wired || adapter.Wireless) &&
        RemotePowerContract.IsWakeMac(adapter.Mac) &&
        adapter.Address is { } address &&
        adapter.PrefixLength is >= 8 and <= 30 &&
        RemotePowerContract.WakeNetworkBroadcast(RemotePowerContract.WakeNetwork(address, adapter.PrefixLength)) is not null;

    /// <summary>
    /// OrderBy is a stable sort, so wired adapters come first and keep their input order;
    /// DistinctBy then keeps the first entry per MAC, so a wired entry wins over a wireless one
    /// with the same MAC. At most 4 are kept.
    /// </summary>
    public static IReadOnlyList<WakeAdapter> Targets(IEnumerable<WakeAdapter> adapters) =>
        adapters.Where(IsTarget)
            .OrderBy(adapter => adapter.Wired ? 0 : 1)
            .DistinctBy(adapter => adapter.Mac)
            .Take(4)
            .ToList();

    /// <summary>
    /// Unlike Targets, this does not require a physical adapter or a wake MAC, but it does require
    /// a private IPv4 address. It dedupes by address and keeps at most 16; Read uses whether any
    /// remain as the Relay flag.
    /// </summary>
    public static IReadOnlyList<WakeInterface> Interfaces(IEnumerable<WakeAdapter> adapters) =>
        adapters.Where(adapter => adapter.Up && adapter.Address is { } address && RemotePowerContract.IsWakePrivateIpv4(address) && adapter.PrefixLength is >= 8 and <= 30)
            .Select(adapter =>
            {
                var network = RemotePowerContract.WakeNetwork(adapter.Address, adapter.PrefixLength);
                var broadcast = RemotePowerContract.WakeNetworkBroadcast(network);
                // Address is non-null here because the Where filter required it.
                return broadcast is null ? null : new WakeInterface(adapter.Address!, broadcast);
            })
            .OfType<WakeInterface>()
            .DistinctBy(item => item.Address)
            .Take(16)
            .ToList();

    public static readonly string[] WindowsChecks = ["wired", "adapter-wake", "fast-startup-off", "no-modern-standby"];

    public static async Task<WakeReport> Read(IWakeSystem system)
    {
        IReadOnlyList<WakeAdapter> adapters;
        try { adapters = system.Adapters(); } catch { adapters = []; }
        WakePowerFacts facts;
        // All-null facts make both power checks "unknown" and SleepSupported false.
        try { facts = system.PowerFacts(); } catch { facts = new(null, null, null); }
        var targets = Targets(adapters);
        var wired = targets.Where(target => target.Wired).ToList();
        string adapterWake;
        if (targets.Count == 0) adapterWake = "fail";
        else {
            IReadOnlyList<string>? armed;
            try { armed = await system.WakeArmedDevices(); } catch { armed = null; }
            // Names are trimmed and matched case-insensitively against each trimmed Description. A
            // failed or null lookup leaves names null, so the check becomes "unknown" rather than
            // "fail".
            var names = armed?.Select(name => name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // When any wired target exists, only wired targets can satisfy adapter-wake.
            var candidates = wired.Count > 0 ? wired : targets;
            adapterWake = names is null
                ? "unknown"
                : candidates.Any(target => names.Contains(target.Description.Trim())) ? "pass" : "fail";
        }
        // The power facts are inverted before StatusText: FastStartupOn false gives "pass", true
        // gives "fail", and null gives "unknown".
        var checks = new List<KeyValuePair<string, string>> { new("wired", wired.Count > 0 ? "pass" : "fail"), new("adapter-wake", adapterWake), new("fast-startup-off", StatusText(facts.FastStartupOn is { } fastOn ? !fastOn : null)), new("no-modern-standby", StatusText(facts.ModernStandby is { } modern ? !modern : null)) };
        // Sleep counts as supported only if SleepStates is true and ModernStandby is not true; a
        // null ModernStandby still allows it.
        return new(facts.SleepStates == true && facts.ModernStandby != true, targets, Interfaces(adapters).Count > 0, checks);
    }

    public static JsonObject ExtrasResult(bool sleepAvailable, WakeReport report)
    {
        var sleep = new JsonObject { ["available"] = sleepAvailable };
        if (!sleepAvailable) sleep["reason"] = "unsupported";
        var targets = new JsonArray();
        foreach (var target in report.Targets)
        {
            var network = RemotePowerContract.WakeNetwork(target.Address, target.PrefixLength);
            targets.Add(new JsonObject { ["mac"] = target.Mac, ["wired"] = target.Wired, ["network"] = network, ["broadcast"] = RemotePowerContract.WakeNetworkBroadcast(network) });
        }
        var checks = new JsonObject();
        foreach (var (name, result) in report.Checks) checks[name] = result;
        return new JsonObject
        {
            ["version"] = 1,
            ["type"] = "power.extras-result",
            ["sleep"] = sleep,
            ["wake"] = new JsonObject { ["supported"] = report.Targets.Count > 0, ["relay"] = report.Relay, ["targets"] = targets, ["checks"] = checks },
        };
    }

    internal static string StatusText(bool? good) => good.HasValue ? good.Value ? "pass" : "fail" : "unknown";

    /// <summary>
    /// Only a 6-byte span is formatted, e.g. 0A 1B 2C 3D 4E 5F gives "0a:1b:2c:3d:4e:5f". Any other
    /// length returns an empty string.
    /// </summary>
    public static string MacText(ReadOnlySpan<byte> bytes) =>
        bytes.Length == 6 ? string.Join(":", bytes.ToArray().Select(value => value.ToString("x2", System.Globalization.CultureInfo.InvariantCulture))) : "";
}
