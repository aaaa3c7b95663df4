/*
 * Turns login-device records and account-security error codes into localized display text. It
 * covers the device list, the phone verification flow, removal confirmation and the notice shown
 * after this device was removed. A device record is a JsonObject with kind, platform, osVersion,
 * current, online, hostBound, lastActiveAt and displayName. Text comes from UiL10n keys, with
 * hand-built Chinese date forms when DisplayLanguage.IsChinese is set. Times arrive as Unix
 * milliseconds plus a TimeZoneInfo, so callers supply the clock and zone. Sort orders devices by
 * the same current, online and last-active fields that Subtitle turns into status text.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Account;

public static partial class LoginDevicesPresentation
{
    /// <summary>
    /// Each property calls UiL10n on every read, so the text follows the current display language
    /// instead of being captured once.
    /// </summary>
    public static class Copy
    {
        public static string Title => UiL10n.Text("devices.security.title");
        public static string Caption => UiL10n.Text("devices.security.caption");
        public static string CurrentGroup => UiL10n.Text("devices.security.current_group");
        public static string OthersGroup => UiL10n.Text("devices.security.others_group");
        public static string CurrentPill => UiL10n.Text("devices.security.current_pill");
        public static string RemoveAction => UiL10n.Text("devices.security.remove_action");
        public static string EmptyTitle => UiL10n.Text("devices.security.empty_title");
        public static string EmptyBody => UiL10n.Text("devices.security.empty_body");
        public static string FootnoteSignOut => UiL10n.Text("devices.security.footnote_sign_out");
        public static string FootnoteReAdd => UiL10n.Text("devices.security.footnote_re_add");
        public static string ListRefreshFailed => UiL10n.Text("devices.security.list_refresh_failed");
        public static string Retry => UiL10n.Text("devices.security.retry");
        public static string VerifyTitle => UiL10n.Text("devices.security.verify_title");
        public static string VerifyWindowHint => UiL10n.Text("devices.security.verify_window_hint");
        public static string SendCode => UiL10n.Text("devices.security.send_code");
        public static string Verify => UiL10n.Text("devices.security.verify");
        public static string Verifying => UiL10n.Text("devices.security.verifying");
        public static string Cancel => UiL10n.Text("devices.security.cancel");
        public static string Resend => UiL10n.Text("devices.security.resend");
        public static string Removing => UiL10n.Text("devices.security.removing");
        public static string NetworkUnavailable => UiL10n.Text("devices.security.network_unavailable");
        public static string VerificationExpired => UiL10n.Text("devices.security.verification_expired");
        public static string TooManyAttempts => UiL10n.Text("devices.security.too_many_attempts");
        public static string CodeExpired => UiL10n.Text("devices.security.code_expired");
        public static string PhoneUnavailable => UiL10n.Text("devices.security.phone_unavailable");
        public static string SendUnavailable => UiL10n.Text("devices.security.send_unavailable");
        public static string RemoveUnavailable => UiL10n.Text("devices.security.remove_unavailable");
        public static string SelfRemoval => UiL10n.Text("devices.security.self_removal");
        public static string GenericFailure => UiL10n.Text("devices.security.generic_failure");
    }

    /// <summary>
    /// Error code that FailureMessage maps to the account.security.on_phone text.
    /// </summary>
    public const string QrSessionRequiresPhoneCode = "qr-session-requires-phone";

    /// <summary>
    /// A property that builds a new dictionary on each access, unlike PlatformLabels, so kind
    /// labels are looked up in the language current at call time.
    /// </summary>
    private static Dictionary<string, string> KindLabels => new Dictionary<string, string>
    {
        ["phone"] = UiL10n.Text("devices.security.phone"),
        ["tablet"] = UiL10n.Text("devices.security.tablet"),
        ["desktop"] = UiL10n.Text("devices.security.desktop"),
    };

    /// <summary>
    /// Product names are not localized; a platform missing here falls back to the generic
    /// other-system text.
    /// </summary>
    private static readonly Dictionary<string, string> PlatformLabels = new Dictionary<string, string>
    {
        ["windows"] = "Windows",
        ["macos"] = "macOS",
        ["linux"] = "Linux",
        ["android"] = "Android",
        ["ios"] = "iOS",
        ["harmonyos"] = "HarmonyOS",
    };

    /// <summary>
    /// Matches text ending in a digit or 日; Subtitle uses it to decide whether a space goes before
    /// the Chinese suffix.
    /// </summary>
    [GeneratedRegex(@"[0-9日]\z")]
    private static partial Regex EndsWithDigitOrDay();

    /// <summary>
    /// The kind must be phone, tablet or desktop; any other value throws KeyNotFoundException, and
    /// null throws ArgumentNullException.
    /// </summary>
    public static string KindLabel(string kind) => KindLabels[kind];

    /// <summary>
    /// Priority: a non-empty osVersion is shown as is, then an iOS tablet becomes iPadOS, then a
    /// known platform name, then generic text for a missing or unknown platform.
    /// </summary>
    public static string SystemLabel(JsonObject device)
    {
        var osVersion = JsJson.Str(device["osVersion"]);
        if (!string.IsNullOrEmpty(osVersion))
        {
            return osVersion;
        }

        var platform = JsJson.Str(device["platform"]);
        if (platform == "ios" && JsJson.Str(device["kind"]) == "tablet")
        {
            return "iPadOS";
        }

        return (platform != null && PlatformLabels.TryGetValue(platform, out var label))
            ? label
            : UiL10n.Text("devices.security.other_system");
    }

    /// <summary>
    /// Converts Unix epoch milliseconds, read as UTC, to wall-clock time in zone.
    /// </summary>
    private static DateTime Local(double ms, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddMilliseconds(ms), zone);

    private static double LocalMidnightUtcMs(DateTime local, TimeZoneInfo zone)
    {
        // The date part is given Unspecified kind so ConvertTimeToUtc reads it as wall-clock time
        // in zone; the result is that local midnight in UTC milliseconds.
        var midnight = DateTime.SpecifyKind(local.Date, DateTimeKind.Unspecified);
        return (TimeZoneInfo.ConvertTimeToUtc(midnight, zone) - DateTime.UnixEpoch).TotalMilliseconds;
    }

    /// <summary>
    /// Buckets an ISO timestamp by its distance from nowMs. Under a minute, unparseable or in the
    /// future gives "now", and under an hour gives whole minutes, so 150000 ms floors to 2. Beyond
    /// that it gives today or yesterday with HH:mm, then month and day within the current year,
    /// then the full date for earlier years.
    /// </summary>
    public static string RelativeTime(string iso, double nowMs, TimeZoneInfo zone)
    {
        var instant = JsDate.Parse(iso);
        var delta = nowMs - instant;
        if (double.IsNaN(delta) || delta < 60000)
        {
            return UiL10n.Text("devices.security.now");
        }

        if (delta < 3600000)
        {
            return UiL10n.Format(
                "devices.security.minutes_ago",
                Math.Floor(delta / 60000).ToString(CultureInfo.InvariantCulture)
            );
        }

        var localNow = Local(nowMs, zone);
        var localMidnight = LocalMidnightUtcMs(localNow, zone);
        var localInstant = Local(instant, zone);
        var time = $"{localInstant.Hour:D2}:{localInstant.Minute:D2}";
        // Compares UTC milliseconds against the local midnight of nowMs. With now at 10:00 local,
        // 08:30 the same morning gives "today 08:30", and 23:00 the night before falls in the 24
        // hours before midnight and gives "yesterday 23:00".
        if (instant >= localMidnight)
        {
            return UiL10n.Format("devices.security.today", time);
        }

        if (instant >= localMidnight - 86400000)
        {
            return UiL10n.Format("devices.security.yesterday", time);
        }

        if (localInstant.Year == localNow.Year)
        {
            return DisplayLanguage.IsChinese
                ? $"{localInstant.Month}月{localInstant.Day}日"
                : localInstant.ToString("MMM d", UiL10n.Culture);
        }

        return DisplayLanguage.IsChinese
            ? $"{localInstant.Year}年{localInstant.Month}月{localInstant.Day}日"
            : localInstant.ToString("MMM d, yyyy", UiL10n.Culture);
    }

    /// <summary>
    /// Joins kind, system and one status part with " · ". The status is the current device, else
    /// online (host-bound variant), else the last-active relative time, else plain offline when
    /// lastActiveAt is missing or empty; current wins over online.
    /// </summary>
    public static string Subtitle(JsonObject device, double nowMs, TimeZoneInfo zone)
    {
        var parts = new List<string>
        {
            KindLabel(JsJson.Str(device["kind"])),
            SystemLabel(device),
        };
        if (JsJson.Bool(device["current"]) == true)
        {
            parts.Add(UiL10n.Text("devices.security.current"));
        }
        else if (JsJson.Bool(device["online"]) == true)
        {
            parts.Add(JsJson.Bool(device["hostBound"]) == true
                ? UiL10n.Text("devices.security.online_host")
                : UiL10n.Text("devices.security.online"));
        }
        else
        {
            var lastActive = JsJson.Str(device["lastActiveAt"]);
            if (lastActive != null && lastActive.Length > 0)
            {
                var relative = RelativeTime(lastActive, nowMs, zone);
                // The Chinese suffix is built here: relative text ending in a digit or 日 gets a
                // space, so "3月5日" yields "离线 · 3月5日 活跃", and other text is joined directly.
                parts.Add(DisplayLanguage.IsChinese
                    ? $"离线 · {relative}{(EndsWithDigitOrDay().IsMatch(relative) ? " " : "")}活跃"
                    : UiL10n.Format("devices.security.last_active", relative));
            }
            else
            {
                parts.Add(UiL10n.Text("devices.security.offline"));
            }
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns a sorted copy and leaves the input order alone. The current device comes first, then
    /// online devices, then the most recent lastActiveAt, then displayName by Simplified Chinese
    /// collation whatever the UI language.
    /// </summary>
    public static List<JsonObject> Sort(IEnumerable<JsonObject> devices)
    {
        var collator = CultureInfo.GetCultureInfo("zh-Hans-CN").CompareInfo;
        var output = devices.ToList();
        output.Sort((left, right) =>
        {
            var leftCurrent = JsJson.Bool(left["current"]) == true;
            var rightCurrent = JsJson.Bool(right["current"]) == true;
            if (leftCurrent != rightCurrent)
            {
                return leftCurrent ? -1 : 1;
            }

            var leftOnline = JsJson.Bool(left["online"]) == true;
            var rightOnline = JsJson.Bool(right["online"]) == true;
            if (leftOnline != rightOnline)
            {
                return leftOnline ? -1 : 1;
            }

            // Devices without lastActiveAt get negative infinity and sort after every dated
            // device; rightInstant.CompareTo(leftInstant) gives newest first.
            var leftInstant = LoginDevicesPresentation.LastActiveMs(left);
            var rightInstant = LoginDevicesPresentation.LastActiveMs(right);
            if (leftInstant != rightInstant)
            {
                return rightInstant.CompareTo(leftInstant);
            }

            return collator.Compare(
                JsJson.Str(left["displayName"]),
                JsJson.Str(right["displayName"])
            );
        });
        return output;
    }

    /// <summary>
    /// A null, zero or negative count shows the plain entry text instead of a count.
    /// </summary>
    public static string EntrySummary(int? deviceCount)
        => (deviceCount == null || deviceCount < 1)
            ? UiL10n.Text("devices.security.entry")
            : UiL10n.Format("devices.security.count", deviceCount);

    // =================== 高敏验证有效期 ===================

    public static int? VerificationMinutesLeft(string verifiedUntil, double nowMs)
    {
        // Rounds the remaining verification minutes up, so any unexpired time shows at least 1;
        // 90000 ms left gives ceil(1.5) = 2. A null input, an unparseable time, or an expiry at or
        // before nowMs gives null.
        if (verifiedUntil == null)
        {
            return null;
        }

        var remainingMs = JsDate.Parse(verifiedUntil) - nowMs;
        if (double.IsNaN(remainingMs) || remainingMs <= 0)
        {
            return null;
        }

        return Math.Max(1, (int)Math.Ceiling(remainingMs / 60000));
    }

    public static string VerifiedLine(string verifiedUntil, double nowMs)
    {
        // Null from VerificationMinutesLeft means verification has lapsed, so no line is shown.
        if (VerificationMinutesLeft(verifiedUntil, nowMs) is not int minutes)
        {
            return null;
        }

        return UiL10n.Format("devices.security.verified", minutes);
    }

    /// <summary>
    /// Only a leading +86 is stripped; a number with any other prefix is shown unchanged.
    /// </summary>
    public static string DisplayPhone(string maskedPhone)
        => maskedPhone.StartsWith("+86", StringComparison.Ordinal) ? maskedPhone[3..] : maskedPhone;

    public static string SendPrompt(string maskedPhone, string purpose = "remove-device")
    {
        // Only the exact purpose "delete-account" picks the delete prefix; every other value,
        // including the default, uses the remove-device prefix. A null phone selects the template
        // without a number.
        var prefix = purpose == "delete-account"
            ? UiL10n.Text("devices.security.before_delete")
            : UiL10n.Text("devices.security.before_remove");

        return maskedPhone != null
            ? UiL10n.Format("devices.security.send_known", prefix, DisplayPhone(maskedPhone))
            : UiL10n.Format("devices.security.send_unknown", prefix);
    }

    public static string CodePrompt(string maskedPhone)
        => UiL10n.Format("devices.security.code_sent", DisplayPhone(maskedPhone));

    /// <summary>
    /// Zero or negative seconds gives the plain Resend label; otherwise the label shows the seconds
    /// left.
    /// </summary>
    public static string ResendLabel(int secondsLeft)
        => secondsLeft <= 0
            ? Copy.Resend
            : UiL10n.Format("devices.security.resend_seconds", secondsLeft);

    // =================== 移除确认 ===================

    public static (string title, string[] details, string confirmLabel) RemoveConfirmation(string displayName, string kind)
    {
        var title = UiL10n.Format("devices.security.remove_title", displayName);
        // "desktop" gets computer wording and every other kind gets generic device wording; the
        // disconnect line is shared by both.
        string[] details = kind == "desktop"
            ? new[]
            {
                UiL10n.Text("devices.security.remove_computer"),
                UiL10n.Text("devices.security.disconnect"),
                UiL10n.Text("devices.security.computer_readd"),
            }
            : new[]
            {
                UiL10n.Text("devices.security.remove_device"),
                UiL10n.Text("devices.security.disconnect"),
                UiL10n.Text("devices.security.device_readd"),
            };
        return (title, details, Copy.RemoveAction);
    }

    public static string RemovedToast(string displayName)
        => UiL10n.Format("devices.security.removed_toast", displayName);

    // =================== 失败文案 ===================

    public static string FailureMessage(string code, int? attemptsLeft = null, int? retryAfterSeconds = null)
    {
        // Unknown or null codes fall through to GenericFailure; timeout and network failure share
        // one message.
        switch (code)
        {
            case "login-device-verification-rejected":
                // The pattern is > 0 excludes both null and 0, so remaining attempts show only for
                // a known positive count, and the too-many-attempts text shows otherwise.
                return attemptsLeft is > 0
                    ? UiL10n.Format("devices.security.attempts", attemptsLeft)
                    : Copy.TooManyAttempts;
            case "login-device-verification-rate-limited":
                // Only a non-null, non-zero seconds value is shown; null or 0 gives the generic
                // rate-limit text.
                return retryAfterSeconds is int seconds && seconds != 0
                    ? UiL10n.Format("devices.security.retry_seconds", seconds)
                    : UiL10n.Text("devices.security.rate_limit");
            case "login-device-verification-expired": return Copy.CodeExpired;
            case "login-device-verification-required": return Copy.VerificationExpired;
            case "account-phone-unavailable": return Copy.PhoneUnavailable;
            case "login-device-verification-unavailable": return Copy.SendUnavailable;
            case "login-device-unavailable": return Copy.RemoveUnavailable;
            case "login-device-self-removal": return Copy.SelfRemoval;
            case "login-device-network-failed":
            case "login-device-timeout":
                return Copy.NetworkUnavailable;
            case QrSessionRequiresPhoneCode:
                return UiL10n.Text("account.security.on_phone");
            case "login-device-phone-mismatch":
                return UiL10n.Text("account.security.phone_mismatch");
            case "login-device-phone-required":
                return UiL10n.Text("login.phone_placeholder");
            default:
                return Copy.GenericFailure;
        }
    }

    // =================== 被移除 ===================

    public static (string status, string[] details, string primaryLabel, string secondaryLabel)
        RemovedNotice(JsonObject removal, string target, TimeZoneInfo zone)
    {
        // A null removal gives wording for an unknown time and remover. Target "computer" picks
        // computer wording, and any other value picks device wording. The result is the status,
        // two detail lines, and the primary and secondary button labels.
        string detail;
        if (removal == null)
        {
            detail = target == "computer"
                ? UiL10n.Text("devices.security.removal_unknown_computer")
                : UiL10n.Text("devices.security.removal_unknown_device");
        }
        else
        {
            // Relies on removedAt being parseable, which ControllerDeviceRemovalNoticeStore.Read
            // checks before it returns a notice.
            var local = Local(JsDate.Parse(JsJson.Str(removal["removedAt"])), zone);
            var date = DisplayLanguage.IsChinese
                ? $"{local.Month}月{local.Day}日 {local.Hour:D2}:{local.Minute:D2}"
                : local.ToString("MMM d, HH:mm", UiL10n.Culture);
            var who = JsJson.Str(removal["byDisplayName"]);
            detail = target == "computer"
                ? UiL10n.Format("devices.security.removal_known_computer", date, who)
                : UiL10n.Format("devices.security.removal_known_device", date, who);
        }

        return target == "computer"
            ? (
                UiL10n.Text("devices.security.removed_computer"),
                new[] { detail, UiL10n.Text("devices.security.computer_unreachable") },
                UiL10n.Text("devices.security.sign_in"),
                UiL10n.Text("devices.security.computer_restore")
            )
            : (
                UiL10n.Text("devices.security.removed_device"),
                new[] { detail, UiL10n.Text("devices.security.check_devices") },
                UiL10n.Text("devices.security.sign_in_again"),
                UiL10n.Text("devices.security.device_restore")
            );
    }

    /// <summary>
    /// A missing or empty lastActiveAt maps to negative infinity, so Sort puts such devices last
    /// among those with the same current and online states.
    /// </summary>
    internal static double LastActiveMs(JsonObject device)
    {
        var lastActive = JsJson.Str(device["lastActiveAt"]);
        return (lastActive == null || lastActive.Length <= 0)
            ? double.NegativeInfinity
            : JsDate.Parse(lastActive);
    }
}
