/*
 * Turns connection records into localized display text for a records list and a per-record detail
 * view. Groups orders records by start time, newest first, and buckets them by local calendar day.
 * It builds each row from Name, Subtitle, Clock and TrailingDetail, while DetailRows and
 * DetailLines assemble the labelled fields for one record. Times arrive as ISO strings that JsDate
 * parses into epoch milliseconds, and they are shifted into the caller's time zone. The caller's
 * now decides which day counts as today or yesterday. Unknown kind, reason or platform strings
 * fall back to a generic label or to null rather than failing.
 */
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Account;

public static class AccountSecurityPresentation
{
    /// <summary>
    /// Every unrecognised kind maps to the shared other label, so an unexpected kind still gets
    /// text.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "remote" => UiL10n.Text("records.kind.remote"),
        "terminal" => UiL10n.Text("records.kind.terminal"),
        "power" => UiL10n.Text("records.kind.power"),
        "preview" => UiL10n.Text("records.kind.preview"),
        "sleep" => UiL10n.Text("records.kind.sleep"),
        "wake" => UiL10n.Text("records.kind.wake"),
        _ => UiL10n.Text("records.kind.other"),
    };

    /// <summary>
    /// Three states: null means the route is unknown and callers leave it out entirely; otherwise
    /// true gives the relay label and false the direct label.
    /// </summary>
    public static string? RouteLabel(bool? relayed) =>
        relayed is null ? null : relayed.Value ? UiL10n.Text("records.relay") : UiL10n.Text("records.direct");

    /// <summary>
    /// A removed party keeps its display name, wrapped in the removed-name format.
    /// </summary>
    public static string Name(ConnectionParty party) =>
        party.Removed ? UiL10n.Format("records.removed_name", party.DisplayName) : party.DisplayName;

    /// <summary>
    /// Null for unknown kinds, which QualifiedPartyName treats as no qualifier.
    /// </summary>
    public static string? PartyKindLabel(string kind) => kind switch
    {
        "phone" => UiL10n.Text("devices.security.phone"),
        "tablet" => UiL10n.Text("devices.security.tablet"),
        "desktop" => UiL10n.Text("devices.security.desktop"),
        _ => null
    };

    /// <summary>
    /// Platform names are fixed brand spellings, not localized; unknown platforms give null and so
    /// no qualifier.
    /// </summary>
    public static string? PlatformLabel(string platform) => platform switch
    {
        "windows" => "Windows",
        "macos" => "macOS",
        "linux" => "Linux",
        "android" => "Android",
        "ios" => "iOS",
        "harmonyos" => "HarmonyOS",
        _ => null
    };

    /// <summary>
    /// A rejected record shows only the controller and the rejected marker. Otherwise it shows
    /// controller, kind label and route label when known, joined with " · ", for example three
    /// parts for a relayed remote session.
    /// </summary>
    public static string Subtitle(ConnectionRecord record)
    {
        if (record.Rejected)
        {
            return $"{Name(record.Controller)} · {UiL10n.Text("records.rejected")}";
        }
        List<string> parts = [Name(record.Controller), KindLabel(record.Kind)];
        if (RouteLabel(record.Relayed) is { } route)
        {
            parts.Add(route);
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Anything under a minute collapses to one short label. Minutes are truncated by integer
    /// division: 3599 s gives 59 minutes, 3660 s gives 1 hour remainder 1 in the hours format, and
    /// 7200 s gives 2 with the hours-only format.
    /// </summary>
    public static string Duration(long seconds)
    {
        if (seconds < 60)
        {
            return UiL10n.Text("records.duration_short");
        }
        var minutes = seconds / 60;
        if (minutes < 60)
        {
            return UiL10n.Format("records.duration_minutes", minutes);
        }
        var hours = minutes / 60;
        var remainder = minutes % 60;
        return remainder == 0
            ? UiL10n.Format("records.duration_hours_only", hours)
            : UiL10n.Format("records.duration_hours", hours, remainder);
    }

    /// <summary>
    /// Ongoing sessions have no fixed length, so the result is null, and a stored duration wins
    /// over timestamps. Otherwise EndedAt minus StartedAt in milliseconds is floored to whole
    /// seconds, so 90500 ms gives 90. A NaN from an unparseable timestamp, or a negative span,
    /// gives null instead of a duration.
    /// </summary>
    public static long? Seconds(ConnectionRecord record)
    {
        if (record.Ongoing)
        {
            return null;
        }
        if (record.DurationSeconds is { } duration)
        {
            return duration;
        }
        if (record.EndedAt is null)
        {
            return null;
        }
        var delta = JsDate.Parse(record.EndedAt) - JsDate.Parse(record.StartedAt);
        return !double.IsNaN(delta) && delta >= 0
            ? (long)Math.Floor(delta / 1000.0)
            : null;
    }

    public static string? TrailingDetail(ConnectionRecord record)
    {
        if (record.Rejected)
        {
            // A declined request carries its story in the subtitle, so the
            // duration slot stays empty.
            return null;
        }
        if (record.Ongoing)
        {
            return UiL10n.Text("records.ongoing");
        }
        return Seconds(record) is { } seconds ? Duration(seconds) : null;
    }

    /// <summary>
    /// The parsed milliseconds are taken as an offset from the UTC Unix epoch, then converted into
    /// the zone.
    /// </summary>
    private static DateTime Local(string iso, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddMilliseconds(JsDate.Parse(iso)), zone);

    private static DateTime Local(DateTimeOffset at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(at, zone).DateTime;

    /// <summary>
    /// 24-hour HH:mm with zero padding, independent of culture.
    /// </summary>
    public static string Clock(DateTime local) => $"{local.Hour:D2}:{local.Minute:D2}";

    /// <summary>
    /// Only calendar dates are compared, so time of day is ignored. Dates in the current year omit
    /// the year. Chinese display builds the 月/日 text directly instead of using culture formatting.
    /// </summary>
    public static string DayLabel(DateTime day, DateTime today)
    {
        if (day.Date == today.Date)
        {
            return UiL10n.Text("records.today");
        }
        if (day.Date == today.Date.AddDays(-1))
        {
            return UiL10n.Text("records.yesterday");
        }
        if (day.Year == today.Year)
        {
            return DisplayLanguage.IsChinese
                ? $"{day.Month}月{day.Day}日"
                : day.ToString("MMM d", UiL10n.Culture);
        }
        return DisplayLanguage.IsChinese
            ? $"{day.Year}年{day.Month}月{day.Day}日"
            : day.ToString("MMM d, yyyy", UiL10n.Culture);
    }

    /// <summary>
    /// Sorts by parsed start time descending, with ThenBy on the input index keeping input order
    /// for equal times. GroupBy keeps first-appearance order, so groups come out newest day first
    /// and rows stay newest first inside each group. The zone only affects which local day a record
    /// falls on.
    /// </summary>
    public static IReadOnlyList<ConnectionRecordGroup> Groups(
        IEnumerable<ConnectionRecord> records,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        // Computed once so every group is labelled against the same moment.
        var today = Local(now, zone);
        return records
            .Select((record, index) => (record, index, sort: JsDate.Parse(record.StartedAt)))
            .OrderByDescending(item => item.sort)
            .ThenBy(item => item.index)
            .GroupBy(item => Local(item.record.StartedAt, zone).Date)
            .Select(group => new ConnectionRecordGroup(
                DayLabel(group.Key, today),
                group
                    .Select(item =>
                    {
                        var record = item.record;
                        return new ConnectionRecordRow(
                            record.RecordId,
                            record.Kind,
                            Name(record.Host),
                            Subtitle(record),
                            record.Rejected,
                            Clock(Local(record.StartedAt, zone)),
                            TrailingDetail(record),
                            record.Ongoing);
                    })
                    .ToList()))
            .ToList();
    }

    public static string Retention(int visibleDays) => UiL10n.Format("records.retention", visibleDays);

    /// <summary>
    /// Maps end-reason codes to labels; any unknown code gets the generic other label.
    /// </summary>
    public static string EndReasonLabel(string reason) => reason switch
    {
        "controller-ended" => UiL10n.Text("records.end.controller_ended"),
        "host-ended" => UiL10n.Text("records.end.host_ended"),
        "network" => UiL10n.Text("records.end.network"),
        "taken-over" => UiL10n.Text("records.end.taken_over"),
        "reconnected" => UiL10n.Text("records.end.reconnected"),
        "signed-out" => UiL10n.Text("records.end.signed_out"),
        "plan-changed" => UiL10n.Text("records.end.plan_changed"),
        "server" => UiL10n.Text("records.end.server"),
        "error" => UiL10n.Text("records.end.error"),
        "host-rejected" => UiL10n.Text("records.end.host_rejected"),
        _ => UiL10n.Text("records.end.other")
    };

    /// <summary>
    /// Today and yesterday have their own formats with the clock inserted, so DayLabel is only
    /// reached for older dates, with the clock appended after a space.
    /// </summary>
    public static string When(string iso, DateTimeOffset now, TimeZoneInfo zone)
    {
        var at = Local(iso, zone);
        var today = Local(now, zone);
        var clock = Clock(at);
        if (at.Date == today.Date)
        {
            return UiL10n.Format("devices.security.today", clock);
        }
        if (at.Date == today.Date.AddDays(-1))
        {
            return UiL10n.Format("devices.security.yesterday", clock);
        }
        return $"{DayLabel(at, today)} {clock}";
    }

    /// <summary>
    /// Kind plus the rejected marker, or kind plus the trailing detail (ongoing label or duration)
    /// when there is one, else the kind alone.
    /// </summary>
    public static string DetailTitle(ConnectionRecord record)
    {
        if (record.Rejected)
        {
            return $"{KindLabel(record.Kind)} · {UiL10n.Text("records.rejected")}";
        }
        return TrailingDetail(record) is { } trailing
            ? $"{KindLabel(record.Kind)} · {trailing}"
            : KindLabel(record.Kind);
    }

    /// <summary>
    /// Computer, controller and start rows always appear. The end row shows ongoing or the end
    /// time, and is left out for rejected or unended records. A rejected record always reports the
    /// host-rejected reason, overriding any stored EndReason.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> DetailRows(
        ConnectionRecord record, DateTimeOffset now, TimeZoneInfo zone)
    {
        List<(string, string)> rows =
        [
            (UiL10n.Text("records.detail.computer"), QualifiedPartyName(record.Host, PlatformLabel(record.Host.Platform))),
            (UiL10n.Text("records.detail.controller"), QualifiedPartyName(record.Controller, PartyKindLabel(record.Controller.Kind))),
            (UiL10n.Text("records.detail.start"), When(record.StartedAt, now, zone))
        ];
        if (record.Ongoing)
        {
            rows.Add((UiL10n.Text("records.detail.end"), UiL10n.Text("records.ongoing")));
        }
        else if (record.EndedAt is { } ended && !record.Rejected)
        {
            rows.Add((UiL10n.Text("records.detail.end"), When(ended, now, zone)));
        }
        if (RouteLabel(record.Relayed) is { } route)
        {
            rows.Add((UiL10n.Text("records.detail.route"), route));
        }
        if (record.Rejected)
        {
            rows.Add((UiL10n.Text("records.detail.end_reason"), EndReasonLabel("host-rejected")));
        }
        else if (record.EndReason is { } reason)
        {
            rows.Add((UiL10n.Text("records.detail.end_reason"), EndReasonLabel(reason)));
        }
        return rows;
    }

    /// The textual rendering of the same rows: one labelled line per row.
    public static IReadOnlyList<string> DetailLines(
        ConnectionRecord record, DateTimeOffset now, TimeZoneInfo zone) =>
        DetailRows(record, now, zone)
            .Select(row => UiL10n.Format("records.detail.line", row.Label, row.Value))
            .ToList();

    /// <summary>
    /// Without a qualifier the bare name is used; with one, the party format combines the name
    /// with, for example, a platform or device-kind label.
    /// </summary>
    internal static string QualifiedPartyName(ConnectionParty party, string? qualifier) =>
        qualifier is null ? Name(party) : UiL10n.Format("records.detail.party", Name(party), qualifier);
}
