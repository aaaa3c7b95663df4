using System;
using System.Collections.Generic;

namespace Prirovia.Desktop.Ui.Session;

/// <summary>
/// Presentational state for the session's performance popover: fps and quality
/// choices, plus the optional resolution, custom-bitrate and fit-screen rows.
/// </summary>
/// <remarks>
/// The optional rows are set only on the v2 layout; <see cref="V2"/> is true
/// while <see cref="CustomBitrate"/> is set.
/// </remarks>
public sealed record SessionPerformanceView(
    IReadOnlyList<SessionChoice> Fps,
    IReadOnlyList<SessionChoice> Quality,
    string SelectedFps,
    string SelectedQuality,
    string PlanHint,
    string Notice,
    bool Available,
    string NoticeFor = "4k",
    bool PlanHintOpensPlans = false)
{
    /// <summary>The custom-bitrate option value.</summary>
    public const string CustomChoice = "custom";

    /// <summary>Resolution options, or null when the row is absent.</summary>
    public IReadOnlyList<SessionChoice>? Resolution { get; init; }

    /// <summary>The resolution selection, or null when the row is absent.</summary>
    public string? SelectedResolution { get; init; }

    /// <summary>Custom-bitrate options, or null when the row is absent.</summary>
    public IReadOnlyList<SessionChoice>? CustomBitrate { get; init; }

    /// <summary>The custom-bitrate selection or <see cref="CustomChoice"/>, or null when the row is absent.</summary>
    public string? SelectedCustomBitrate { get; init; }

    /// <summary>Quality options for a given fps and flag; null keeps the static <see cref="Quality"/>.</summary>
    public Func<int, bool, IReadOnlyList<SessionChoice>>? QualityAt { get; init; }

    /// <summary>The Fit Screen switch state, or null when the row is absent.</summary>
    public bool? FitScreen { get; init; }

    /// <summary>The note shown under the fps control, or null.</summary>
    public string? FpsNote { get; init; }

    /// <summary>Whether the v2 rows are present — true while <see cref="CustomBitrate"/> is set.</summary>
    public bool V2 => CustomBitrate != null;

    /// <summary>
    /// Whether the plan footnote shows for a selected <paramref name="quality"/>: only
    /// while 4K is selected.
    /// </summary>
    public static bool FourKHintVisible(string quality) =>
        quality == "4k";

    /// <summary>
    /// Whether the inline warning shows for a selected <paramref name="quality"/>.
    /// </summary>
    public bool NoticeVisible(string quality) =>
        quality == NoticeFor && !string.IsNullOrEmpty(Notice);
}
