namespace Prirovia.Desktop.App.Ui;

/// <summary>The third-party notices shipped beside the executable.</summary>
internal static class ThirdPartyNotices
{
    public const string FileName = "THIRD-PARTY-NOTICES.txt";

    /// <summary>The notices text, or null when the file is missing or unreadable.</summary>
    public static string? Read()
    {
        try { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileName)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
}
