using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Media;

public static class SessionKernelPrivacyScreen
{
    public const string Command = "privacy-screen";

    public static JsonObject Request(KernelCommandSource source, bool enabled) =>
        new()
        {
            ["type"] = "ViewCommand",
            ["command"] = Command,
            ["sourceId"] = source.SourceId,
            ["sourceEpoch"] = source.SourceEpoch,
            ["enabled"] = enabled
        };

    public static (bool Requested, string Status)? Parse(JsonObject result)
    {
        // Only a reply with exactly two members, a boolean "enabled" and a string "status", is
        // read; anything else yields null.
        if (result is not { Count: 2 } || !result.ContainsKey("enabled") ||
            JsJson.Bool(result["enabled"]) is not { } requested || JsJson.Str(result["status"]) is not { } status)
            return null;
        // The status must agree with the request: "on" only answers an enable, "off" or
        // "unsupported" only a disable, and "failed" answers either.
        var valid = status switch
        {
            "on" => requested,
            "off" or "unsupported" => !requested,
            "failed" => true,
            _ => false
        };
        return valid ? (requested, status) : null;
    }

    /// <summary>The state the reply establishes for a request of <paramref name="requested"/>.</summary>
    public static bool ReplyEnabled(bool requested, string status) => status switch
    {
        "on" => true,
        "off" or "unsupported" => false,
        _ => !requested
    };
}

/// <summary>
/// The privacy-screen lane the client renders: its own current wish plus one command in flight, at most
/// one toast per outcome named.
/// </summary>
public sealed class PrivacyScreenLane
{
    private readonly HashSet<string> noticed = new(StringComparer.Ordinal);
    private bool wish;
    private bool hostOn;
    private bool frameSeen;
    private bool stale;

    public enum Outcome { Answer, NoAnswer, Invalid }

    public PrivacyScreenLane(bool automatic) => wish = automatic;

    public bool Available { get; private set; }
    public bool Unsupported { get; private set; }
    /// <summary>Value of the command in flight; while set, no other change is sent.</summary>
    public bool? Pending { get; private set; }

    /// <summary>What is drawn: the pending value while one is in flight, otherwise the wish.</summary>
    public bool? Menu => Available ? Pending ?? (wish && !Unsupported) : null;

    /// <summary>A new codec attempt makes nothing in flight true and forgets host state the previous
    /// line published. Whether the host screen is still privacy while the pointer is hidden belongs to
    /// the retained frame, not to the engine handshake, so it waits for one.</summary>
    public void BeginAttempt(bool available)
    {
        Available = available;
        hostOn = false;
        frameSeen = false;
        stale = false;
        Pending = null;
    }

    /// <summary>Recovery killed whatever was unanswered. What is in flight is no longer waited on, and
    /// the host's state is unknown again: on its next frame a request matching the wish is repeated
    /// rather than adopted.</summary>
    public void Recovered()
    {
        Pending = null;
        frameSeen = false;
        stale = true;
    }

    /// <summary>The first host frame marks this attempt current and confirms the host state it shows,
    /// adopting a wish the lane still agrees with. Returns a command when one is owed.</summary>
    public bool? Frame()
    {
        // Nothing is sent before a frame confirms the attempt, because Next refuses while
        // frameSeen is false.
        frameSeen = true;
        return Next();
    }

    public bool? Want(bool enabled)
    {
        if (!Available || Unsupported) return null;
        wish = enabled;
        return Next();
    }

    public bool? Next()
    {
        if (!Available || Unsupported || !frameSeen || Pending is not null) return null;
        // After recovery the host state is unknown, so an enable wish is always re-sent, while a
        // disable wish is adopted as already holding.
        var matches = stale ? !wish : wish == hostOn;
        if (matches) return null;
        Pending = wish;
        return wish;
    }

    /// <summary>
    /// Classify one answer and clear tracking for another request. A false request's failure is unnamed:
    /// hidden is what the user asked and may already be true.
    /// </summary>
    public (bool? Next, string? Toast) Answered(bool value, Outcome outcome, (bool Requested, string Status)? reply = null)
    {
        // A reply for a value other than the one in flight is ignored, so a late answer cannot
        // clear a newer request.
        if (Pending != value) return (null, null);
        Pending = null;
        stale = false;
        var status = outcome switch
        {
            Outcome.Answer when reply is { } r => r.Status,
            Outcome.NoAnswer => "unsupported",
            _ => "failed"
        };
        switch (status)
        {
            case "on": hostOn = true; break;
            case "off":
            case "unsupported": hostOn = false; break;
            default:
                // A failed answer keeps the reply's requested value; with no reply, a failed
                // disable leaves the host on if it was on, and a failed enable leaves it as it
                // was.
                hostOn = outcome == Outcome.Answer && reply is { } rr ? rr.Requested : hostOn && !value;
                break;
        }
        if (status == "unsupported") Unsupported = true;
        // A wish that still matches the answered value follows the host, so a refused enable does
        // not keep being re-sent.
        if (wish == value) wish = hostOn;
        if (Unsupported) wish = false;
        // Each named outcome toasts at most once per lane; a failed disable is never named.
        var toast = (status == "unsupported" || (status == "failed" && value)) && noticed.Add(status) ? status : null;
        return (Next(), toast);
    }

    /// <summary>A request that will never be answered: the channel closed or a session replaced. Released
    /// so the next confirmed session is not left waiting and nothing is named, because no host decision
    /// was observed.</summary>
    public void NotSent(bool value)
    {
        // Clears only the matching value, so releasing a stale request never drops a newer one.
        if (Pending == value) Pending = null;
    }
}
