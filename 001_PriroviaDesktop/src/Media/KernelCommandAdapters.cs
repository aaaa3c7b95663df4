using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Media;

/// <summary>Identity under which a kernel command is sent: the source and
/// its epoch.</summary>
public sealed record KernelCommandSource(string SourceId, long SourceEpoch);

/// <summary>Closed runtime exception carrying the broker's protocol reason.</summary>
public sealed class KernelCommandException(string code) : Exception("KernelCommandState: " + code)
{
    public string Code { get; } = code;
}

public static class SessionKernelCaptureCursor
{
    public const string Command = "capture-cursor";
    /// <summary>The cursor capture state assumed before any acknowledgement.</summary>
    public const bool HostDefault = true;
    public static JsonObject Request(bool captureCursor) => new()
    {
        ["type"] = "ViewCommand",
        ["command"] = Command,
        ["captureCursor"] = captureCursor,
    };
    public static bool Acknowledged(JsonObject result, bool requested) =>
        result is { Count: 1 } && JsJson.Bool(result["captureCursor"]) == requested;
}

/// <summary>Desired/acknowledged/in-flight statement for the host-owned
/// cursor flag.</summary>
public sealed class HostCursorCapturePolicy
{
    public bool? Desired { get; private set; }
    public bool? InFlight { get; private set; }
    public bool Unsupported { get; private set; }
    public bool Applied { get; private set; } = SessionKernelCaptureCursor.HostDefault;

    public void Request(bool captureCursor) => Desired = captureCursor;

    /// <summary>The value to send now, or null when nothing is owed.</summary>
    public bool? Next()
    {
        // Only one send is in flight at a time, and nothing is sent once the command is marked
        // unsupported or the desired value already matches the applied one.
        if (Unsupported || InFlight is not null
            || Desired is not bool desired || desired == Applied)
        {
            return null;
        }
        return InFlight = desired;
    }

    /// <summary>One send completed; <paramref name="acknowledged"/> when the
    /// kernel's reply echoed the value.  An unacknowledged send marks the
    /// command unsupported, so Next() owes nothing further.</summary>
    public void Completed(bool sent, bool acknowledged)
    {
        // A completion for a value other than the one in flight is ignored, so a late reply cannot
        // clear a newer send.
        if (InFlight != sent) return;
        InFlight = null;
        if (acknowledged) Applied = sent;
        else Unsupported = true;
    }

    /// <summary>The route ended before the reply arrived.</summary>
    public void Abandon() => InFlight = null;
}

/// <summary>The host timing command: the command payload, its bounded reply
/// shape, and the closed host-event names.  Values are elapsed
/// milliseconds.</summary>
public static class SessionKernelHostTiming
{
    public const string Command = "host-timing";
    public const int MaxAgeMs = 120_000;
    public const int MaxWaitMs = 3_000;
    public static readonly string[] Events =
    {
        "first-keyframe-encoded",
        "first-video-packet-sent",
    };
    public static JsonObject CommandFor(
        string sessionId, long generation, string nonce, double sequence)
    {
        // The sequence arrives as a double; it must be a whole number in the safe-integer range
        // and at least 1 before the cast to long.
        if (!JsNumber.IsSafeInteger(sequence) || sequence < 1)
        {
            throw new InvalidOperationException(
                "session-kernel-host-timing-sequence-invalid");
        }
        return new JsonObject
        {
            ["version"] = 1,
            ["type"] = "ViewCommand",
            ["sessionId"] = sessionId,
            ["generation"] = generation,
            ["nonce"] = nonce,
            ["sequence"] = (long)sequence,
            ["command"] = Command,
        };
    }
    public sealed record Entry(string HostEvent, long AgeMs);

    /// <summary>Strict reply shape.  Accepted events are a closed set in
    /// canonical order, each once, with a safe-integer age from zero to
    /// <see cref="MaxAgeMs"/>.  Null rejects the whole reply.</summary>
    public static IReadOnlyList<Entry> Validate(JsonNode value)
    {
        JsonObject result = value as JsonObject;
        JsonArray events;
        // The top-level object must hold exactly the key "events", and the array can be no longer
        // than the closed event list.
        if (result is null
            || string.Join(",", result.Select(entry => entry.Key)) != "events"
            || (events = result["events"] as JsonArray) is null
            || events.Count > Events.Length)
        {
            return null;
        }
        var entries = new List<Entry>();
        int previousOrder = -1;
        foreach (JsonNode candidate in events)
        {
            if (candidate is not JsonObject evidence
                || string.Join(",", evidence.Select(pair => pair.Key).OrderBy(key => key, StringComparer.Ordinal))
                != "ageMs,hostEvent")
            {
                return null;
            }
            // An unknown event name gives -1, which is never greater than previousOrder, so the
            // reply is rejected.
            int order = Array.IndexOf(Events, JsonShape.String(evidence["hostEvent"]));
            double? age = JsonShape.Number(evidence["ageMs"]);
            // Strictly rising order rejects duplicates and events out of canonical order; for
            // example, "first-video-packet-sent" followed by "first-keyframe-encoded" gives order
            // 1 then 0.
            if (order <= previousOrder || age is not double elapsed
                || !JsNumber.IsSafeInteger(elapsed) || elapsed < 0 || elapsed > MaxAgeMs)
            {
                return null;
            }
            previousOrder = order;
            entries.Add(new Entry(Events[order], (long)elapsed));
        }
        return entries;
    }
}

/// <summary>Host timing request bounded by <see cref="TimeoutMs"/>.  Returns
/// "recorded" when events were passed on, "empty" when the kernel refused or
/// reported none, and "unavailable" when the route is no longer current, the
/// reply is invalid, or the request failed.</summary>
public static class KernelHostTiming
{
    public const int TimeoutMs = 5000;
    public static async Task<string> RequestAsync(
        IKernelCommandRequester broker,
        KernelCommandSource source,
        Func<bool> isCurrent,
        Action<string, long, double> record,
        Func<double> now = null)
    {
        now ??= () => MonoClock.NowMs;
        try
        {
            if (!isCurrent()) return "unavailable";
            var command = new JsonObject
            {
                ["type"] = "ViewCommand",
                ["command"] = SessionKernelHostTiming.Command,
            };
            KernelCommandReply reply = await broker.RequestAsync(
                command, source, new() { TimeoutMs = TimeoutMs });
            // The finish time is read right after the reply arrives, so each recorded age refers
            // to the same moment.
            double finished = now();
            // Currency is checked again after the await, because the route may have changed while
            // the request was pending.
            if (!isCurrent()) return "unavailable";
            if (reply.Ok is not true) return "empty";
            IReadOnlyList<SessionKernelHostTiming.Entry> entries =
                SessionKernelHostTiming.Validate(reply.Result);
            if (entries is null) return "unavailable";
            foreach (SessionKernelHostTiming.Entry entry in entries)
            {
                // A throwing record callback is swallowed so the remaining entries are still
                // recorded.
                try { record(entry.HostEvent, entry.AgeMs, finished); }
                catch { }
            }
            return entries.Count > 0 ? "recorded" : "empty";
        }
        catch
        {
            return "unavailable";
        }
    }
}

/// <summary>Media-profile sender: the capture-owned retiming action, bounded
/// by its own timeout.</summary>
public static class KernelMediaProfileSender
{
    public static Func<KernelMediaProfile, Task<string>> Create(
        IKernelCommandRequester broker,
        KernelCommandSource source,
        int? timeoutMs = null) => async profile =>
    {
        try
        {
            KernelCommandReply reply = await broker.RequestAsync(
                new JsonObject
                {
                    ["type"] = "ViewCommand",
                    ["command"] = "media-profile",
                    ["profile"] = profile.V2?.ToJson() ?? new JsonObject
                    {
                        ["quality"] = profile.Quality,
                        ["maxFps"] = profile.MaxFps,
                    },
                },
                source,
                new() { TimeoutMs = timeoutMs is int value ? value : null });
            return reply.Ok == true ? "ok" : "denied";
        }
        catch (Exception error)
        {
            // Only a broker timeout maps to "no-reply"; any other exception becomes "failed".
            return ((error as KernelCommandException)?.Code == "timeout")
                ? "no-reply" : "failed";
        }
    };
}
