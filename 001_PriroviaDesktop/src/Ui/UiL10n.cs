/*
 * Looks up UI strings from the embedded UiStrings resources in the culture that
 * DisplayLanguage.Resolved gives, and falls back to the key itself when no string is found. Format
 * uses the same culture for its arguments.
 */
using System.Globalization;
using System.Resources;

namespace Prirovia.Desktop.Ui;

public static class UiL10n {
    private static readonly ResourceManager resources =
        new("Prirovia.Desktop.Ui.Resources.UiStrings", typeof(UiL10n).Assembly);

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(DisplayLanguage.Resolved);
    public static string Text(string key) => resources.GetString(key, Culture) ?? key;
    /// <summary>
    /// This overload uses the given language instead of the current selection, for example to
    /// render a string in a specific language.
    /// </summary>
    public static string Text(string key, string language) =>
        resources.GetString(key, CultureInfo.GetCultureInfo(language)) ?? key;
    public static string Format(string key, params object?[] arguments) =>
        string.Format(Culture, Text(key), arguments);
}
