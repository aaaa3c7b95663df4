/*
 * Immutable records that describe what the session shell shows: a bootstrap screen with an
 * optional prompt, a sound toggle, and selectable choices. The bootstrap and sound records define
 * their own equality that ignores the RefreshCopy delegate, so two instances with the same visible
 * fields compare equal whatever callback they carry.
 */
using System;

namespace Prirovia.Desktop.Ui.Session;

public sealed record SessionBootstrapView(
    string Title,
    string Detail,
    string Tone,
    string Code,
    bool Retry,
    string CloseLabel)
{
    /// <summary>
    /// Any Tone other than "error", including an empty or unknown one, yields "connecting".
    /// </summary>
    public string Robot => Tone == "error" ? "failed" : "connecting";
    public Func<SessionBootstrapView>? RefreshCopy { get; init; }
    public SessionPrompt? Prompt { get; init; }

    /// <summary>
    /// Prompt is compared by the record's value equality, so an equal prompt held in a separate
    /// instance still matches.
    /// </summary>
    public bool Equals(SessionBootstrapView? other) =>
        other is not null
        && Title == other.Title
        && Detail == other.Detail
        && Tone == other.Tone
        && Code == other.Code
        && Retry == other.Retry
        && CloseLabel == other.CloseLabel
        && Prompt == other.Prompt;

    public override int GetHashCode() =>
        HashCode.Combine(Title, Detail, Tone, Code, Retry, CloseLabel, Prompt);
}

public sealed record SessionPrompt(
    string Title,
    string Detail,
    string SecondaryLabel,
    string PrimaryLabel,
    string Action)
{
    public const string TakeoverAction = "takeover";
    public const string ReconnectAction = "reconnect";
}

public sealed record SessionSoundPresentation(bool Enabled, string Label, string Caption)
{
    public Func<SessionSoundPresentation>? RefreshCopy { get; init; }

    public bool Equals(SessionSoundPresentation? other) =>
        other is not null
        && Enabled == other.Enabled
        && Label == other.Label
        && Caption == other.Caption;

    public override int GetHashCode() => HashCode.Combine(Enabled, Label, Caption);
}

public sealed record SessionChoice(string Value, string Label, bool Enabled)
{
    /// <summary>
    /// Nothing assigns Caption here, so without an initializer it stays null despite the
    /// non-nullable type.
    /// </summary>
    public string Caption { get; init; } = null!;
}
