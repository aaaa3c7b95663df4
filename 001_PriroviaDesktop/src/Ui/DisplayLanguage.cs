/*
 * Holds the process-wide display language choice and resolves it to one of four supported tags,
 * falling back to OS culture names. Configure normalizes the choice and raises Changed only when
 * the choice really changes. Save validates the choice, stores it under a renderer key, then
 * applies it. While PickerAvailable is false, ConfigureStored always sets "system".
 */
using System.Globalization;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>Native display language selection shared by both renderer hosts.</summary>
public static class DisplayLanguage {
    public const string System = "system";
    public const string English = "en-US";
    public const string SimplifiedChinese = "zh-Hans";
    public const string TraditionalChinese = "zh-TW";
    public const string TraditionalChineseHongKong = "zh-HK";

    /// <summary>
    /// System is not in this list, so Resolve treats "system" like no choice and uses the preferred
    /// names instead.
    /// </summary>
    private static readonly string[] choices = [English, SimplifiedChinese, TraditionalChinese, TraditionalChineseHongKong];
    private static string selection = System;
    /// <summary>Neither first-party host exposes a language control; stored choices are ignored while this is false.</summary>
    public static readonly bool PickerAvailable = false;

    public static string Selection => selection;
    public static string Resolved => Resolve(selection, [CultureInfo.CurrentUICulture.Name]);
    public static bool IsChinese => Resolved is SimplifiedChinese or TraditionalChinese or TraditionalChineseHongKong;
    public static bool IsTraditional => Resolved is TraditionalChinese or TraditionalChineseHongKong;
    public static event EventHandler? Changed;

    public static string Resolve(string? choice, IEnumerable<string> preferred) {
        if (choice is not null && choices.Contains(choice)) return choice;
        foreach (var raw in preferred) {
            // The first name starting with en or zh decides the result, and any other name is
            // skipped. Split always returns at least one part. For example, "zh_Hant" gives zh-TW,
            // "zh-MO" gives zh-HK, "zh-Hans-TW" and "zh-CN" give zh-Hans, and an empty list gives
            // en-US.
            var parts = raw.Replace('_', '-').ToLowerInvariant().Split('-');
            if (parts[0] == "en") return English;
            if (parts[0] != "zh") continue;
            return parts.Contains("hant") || (!parts.Contains("hans") && parts.Any(p => p is "tw" or "hk" or "mo")) ?
                parts.Any(p => p is "hk" or "mo") ? TraditionalChineseHongKong : TraditionalChinese :
                SimplifiedChinese;
        }
        return English;
    }

    public static void ConfigureStored(string? stored) => Configure(PickerAvailable ? stored : null);

    public static void Configure(string? choice) {
        var normalized = choice is not null && choices.Contains(choice) ? choice : System;
        // Returning early keeps Changed from firing when the choice is set to the value it already
        // has.
        if (normalized == selection) return;
        selection = normalized;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Save(ISettingsStore settings, string choice) {
        // Validation runs before the write, so an invalid choice is never stored.
        if (choice != System && !choices.Contains(choice))
            throw new ArgumentException("display-language-invalid", nameof(choice));
        settings.WriteRendererValue("prirovia.display-language.v1", choice);
        Configure(choice);
    }
}
