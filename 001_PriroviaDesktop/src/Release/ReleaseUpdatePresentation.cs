/*
 * Turns a release check result and the local install state into one view model: status label,
 * tone, copy, an action button and, when needed, an update prompt. View returns early for a
 * missing status, a not-configured check, a missing decision or an up-to-date build. Otherwise the
 * decision kind sets the base text, the install phase can replace the copy, and the prompt reuses
 * that copy. PromptDue then uses the stored dismissal to decide whether the shell shows the prompt
 * now.
 */
using System.Globalization;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.Release;

/// <summary>Renderer-neutral update prompt content for native shells.</summary>
public sealed record ReleaseUpdatePromptView(
    string Kind,
    string Version,
    string Title,
    string Body,
    string? Notes,
    string ConfirmLabel,
    string DismissLabel);

/// <summary>Complete update presentation state owned by the shell.</summary>
public sealed record ReleaseUpdateViewModel(
    string StateLabel,
    string Tone,
    string Copy,
    bool CheckEnabled,
    string? Action,
    string? ActionLabel,
    bool ActionEnabled,
    ReleaseUpdatePromptView? Prompt);

/// <summary>
/// Maps a release-control check result and the local install state into update status and prompt content.
/// </summary>
public static class ReleaseUpdatePresentation
{
    /// <summary>
    /// Seven days in milliseconds: 7 × 24 × 60 × 60 × 1000 = 604,800,000.
    /// </summary>
    public const double OptionalDismissMs = 7 * 24 * 60 * 60 * 1_000d;
    /// <summary>
    /// Maps installer error codes to localization keys. Size and SHA-256 mismatches share the
    /// checksum text, and codes not listed here fall back in InstallFailureCopyFor.
    /// </summary>
    private static readonly Dictionary<string, string> InstallFailureCopy = new(StringComparer.Ordinal)
    {
        ["update-artifact-sha256-mismatch"] = "updates.checksum",
        ["update-artifact-size-mismatch"] = "updates.checksum",
        ["update-artifact-signature-invalid"] = "updates.signature",
        ["update-installer-launch-failed"] = "updates.launch_failed",
        ["update-artifact-unsupported"] = "updates.unsupported",
        ["untrusted-update-origin"] = "updates.untrusted",
    };

    /// <summary>Numeric build from the last segment of a candidate identifier; non-numeric builds yield null.</summary>
    public static int? CandidateBuildNumber(string? candidateId)
    {
        var build = UiPresentation.CandidateBuild(candidateId);
        // With no '.', LastIndexOf returns -1, so the slice starts at 0 and takes the whole build.
        // NumberStyles.None rejects signs and whitespace, and the range check turns 0 into null.
        // For example, "x.42" gives 42 and "x.beta" gives null.
        return build is not null && int.TryParse(
                build[(build.LastIndexOf('.') + 1)..],
                NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 2_100_000_000
            ? n : null;
    }

    /// <summary>
    /// With a build number, the version and build go into the localized version template; without
    /// one, only the plain version is shown.
    /// </summary>
    public static string LatestLabel(ReleaseUpdateDecision decision) =>
        decision.LatestBuild is { } build
            ? UiL10n.Format("device.info_version_value", decision.LatestVersion, build.ToString(CultureInfo.InvariantCulture))
            : decision.LatestVersion;

    /// <summary>
    /// A missing status or decision, "up-to-date", or any other kind yields "none", so no prompt is
    /// built.
    /// </summary>
    public static string PromptKind(ReleaseUpdateCheckResult? status) => status?.Decision?.Kind switch
    {
        "blocked" => "critical",
        "available" or "required-soon" => "optional",
        _ => "none",
    };

    public static string? FormatDeadline(string? iso, TimeZoneInfo zone)
    {
        if (string.IsNullOrEmpty(iso)) return null;
        // A NaN result means the text could not be parsed. The value is read as milliseconds since
        // the Unix epoch in UTC and then converted to the given zone.
        var millis = JsDate.Parse(iso);
        if (double.IsNaN(millis)) return null;
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UnixEpoch.AddMilliseconds(millis), zone);
        return local.ToString(DisplayLanguage.IsChinese ? "yyyy年M月d日" : "MMM d, yyyy", UiL10n.Culture);
    }

    /// <summary>
    /// A null or unlisted error code gets the generic download-failure text.
    /// </summary>
    public static string InstallFailureCopyFor(string? errorCode) =>
        errorCode is not null && InstallFailureCopy.TryGetValue(errorCode, out var key)
            ? UiL10n.Text(key) : UiL10n.Text("updates.download_failed");

    /// <summary>
    /// Only these two platforms can install in place; on any other platform, an available artifact
    /// leads to the download page.
    /// </summary>
    public static bool CanInstall(string platform) => platform is "win32" or "darwin";

    public static ReleaseUpdateViewModel View(
        ReleaseUpdateCheckResult? status,
        ReleaseUpdateInstallState? install,
        bool checking,
        string platform,
        TimeZoneInfo? zone = null)
    {
        var decision = status?.Decision;
        var artifact = status?.Artifact;
        // A missing install state counts as idle. While downloading, verifying or launching, the
        // check button is disabled.
        var phase = install?.Phase ?? "idle";
        var active = phase is "downloading" or "verifying" or "launching";
        var canInstall = CanInstall(platform) && artifact is not null;
        var checkEnabled = !checking && !active;

        // Every return passes checkEnabled as ActionEnabled, so the action button follows the same
        // rule as the check button.
        if (status is null)
            return new ReleaseUpdateViewModel(UiL10n.Text("updates.unavailable"), "neutral",
                UiL10n.Text("updates.status_unavailable"), checkEnabled, null, null, checkEnabled, null);
        // Checking is turned off for a not-configured release channel, but ActionEnabled still
        // follows checkEnabled.
        if (status.Status == "not-configured")
            return new ReleaseUpdateViewModel(UiL10n.Text("updates.manual"), "neutral",
                UiL10n.Text("updates.website_hint"), false, null, null, checkEnabled, null);
        if (decision is null)
            return new ReleaseUpdateViewModel(UiL10n.Text("updates.unavailable"), "warning",
                UiL10n.Text("updates.check_failed"), checkEnabled, null, null, checkEnabled, null);

        var latest = LatestLabel(decision);
        if (decision.Kind == "up-to-date")
            return new ReleaseUpdateViewModel("V" + decision.CurrentVersion, "ready",
                UiL10n.Text("updates.current"), checkEnabled, null, null, checkEnabled, null);

        // Offers "install" when the platform supports it and an artifact exists, "open-download"
        // when only an artifact exists, and no action when there is no artifact.
        var action = canInstall ? "install" : artifact is not null ? "open-download" : null;
        var actionLabel = action == "install" ? UiL10n.Text("updates.install") :
            action == "open-download" ? UiL10n.Text("updates.website") : null;

        string state, tone, copy;
        if (decision.Kind == "blocked")
        {
            state = UiL10n.Text("updates.required");
            tone = "danger";
            copy = UiL10n.Format("updates.blocked_body", latest);
        }
        else if (decision.Kind == "required-soon")
        {
            // Uses the local zone when none is given. If the deadline is missing or cannot be
            // parsed, the copy falls back to the security text without a date.
            var deadline = FormatDeadline(decision.EnforcementAt, zone ?? TimeZoneInfo.Local);
            state = UiL10n.Text("updates.soon");
            tone = "warning";
            copy = deadline is not null
                ? UiL10n.Format("updates.deadline", latest, deadline) : UiL10n.Format("updates.security", latest);
        }
        else
        {
            state = UiL10n.Text("updates.available");
            tone = "warning";
            copy = UiL10n.Format("updates.new_body", latest);
        }

        if (phase == "downloading" && install is not null)
        {
            // Floors and caps the percentage, so 512 of 2048 bytes gives 25, and an over-count
            // gives 100. A total of zero or less shows 0.
            var percent = install.TotalBytes > 0
                ? Math.Min(100, (long)Math.Floor(install.ReceivedBytes / (double)install.TotalBytes * 100)) : 0;
            copy = UiL10n.Format("updates.downloading", latest, percent);
        }
        else if (phase == "verifying") copy = UiL10n.Text("updates.verifying");
        else if (phase == "launching") copy = UiL10n.Text("updates.launching");
        else if (phase == "launched")
            copy = platform == "darwin" ? UiL10n.Text("updates.opened_mac") : UiL10n.Text("updates.opened_windows");
        else if (phase == "failed" && install is not null)
        {
            copy = InstallFailureCopyFor(install.ErrorCode);
            // The retry label replaces Install only when in-place install is possible; the
            // download-page label stays unchanged.
            if (action == "install") actionLabel = UiL10n.Text("updates.retry");
        }

        var promptKind = PromptKind(status);
        ReleaseUpdatePromptView? prompt = null;
        // The optional prompt's body is the copy built above, so a download or failure phase also
        // shows in the prompt. The critical body uses its own template. The exit warning is added
        // only when in-place install is possible.
        if (promptKind != "none")
        {
            var exitWarning = platform == "win32" ? UiL10n.Text("updates.exit_warning_windows") : UiL10n.Text("updates.exit_warning_mac");
            prompt = promptKind == "critical"
                ? new ReleaseUpdatePromptView(promptKind, latest, UiL10n.Text("updates.required_title"),
                    UiL10n.Format("updates.critical_body", latest, canInstall ? exitWarning : ""),
                    DisplayLanguage.IsChinese ? status.Notes?.ZhCN : status.Notes?.En,
                    canInstall ? UiL10n.Text("updates.install") : UiL10n.Text("updates.website"), UiL10n.Text("updates.quit"))
                : new ReleaseUpdatePromptView(promptKind, latest, UiL10n.Format("updates.new_title", latest),
                    copy + (canInstall ? exitWarning : ""),
                    DisplayLanguage.IsChinese ? status.Notes?.ZhCN : status.Notes?.En,
                    canInstall ? UiL10n.Text("updates.install") : UiL10n.Text("updates.website"), UiL10n.Text("updates.later"));
        }
        return new ReleaseUpdateViewModel(state, tone, copy, checkEnabled, action, actionLabel, checkEnabled, prompt);
    }

    public static bool PromptDue(
        ReleaseUpdatePromptView? prompt,
        (string Version, double At)? dismissed,
        double nowMs)
    {
        if (prompt is null) return false;
        if (prompt.Kind == "critical") return true;
        // Critical prompts are always due. An optional prompt is due when nothing was dismissed, a
        // different version was dismissed, or at least 604,800,000 ms have passed since the
        // dismissal.
        return dismissed is not (var version, var at) || version != prompt.Version ||
            nowMs - at >= OptionalDismissMs;
    }
}

/// <summary>
/// Raised when a required update blocks further use; callers and UI key on this type plus the
/// `critical-update-required` identifier.
/// </summary>
public sealed class ReleaseUpdateBlockedException : InvalidOperationException
{
    /// <summary>
    /// The fixed message carries the critical-update-required identifier.
    /// </summary>
    public ReleaseUpdateBlockedException() : base("critical-update-required") { }
}
