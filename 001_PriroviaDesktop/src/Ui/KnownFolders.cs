using System.Runtime.InteropServices;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// Well-known folder locations. .NET resolves only special folders that
/// have an enum member; Downloads has none.
/// </summary>
public static class KnownFolders {
    /// <summary>
    /// FOLDERID_Downloads, the identifier passed to SHGetKnownFolderPath.
    /// </summary>
    static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", ExactSpelling = true)]
    static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id,
        uint flags,
        nint token,
        out nint path);

    /// <summary>
    /// The per-user Downloads folder, asked of Windows through
    /// <c>SHGetKnownFolderPath(FOLDERID_Downloads)</c>, falling back to
    /// <c>%USERPROFILE%\Downloads</c> only after that fails.
    /// </summary>
    public static string Downloads() {
        try {
            // Flags 0 and a zero token ask for the current user's folder. Only a zero HRESULT
            // counts as success.
            if (SHGetKnownFolderPath(DownloadsId, 0, 0, out var pointer) == 0) {
                try {
                    if (Marshal.PtrToStringUni(pointer) is { Length: > 0 } path)
                        return path;
                } finally {
                    // The shell allocates the string with CoTaskMem, so it is freed here even when
                    // it turned out empty.
                    Marshal.FreeCoTaskMem(pointer);
                }
            }
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
            // Running without shell32 (tests on another platform).
        }
        // Also reached when the shell succeeded but returned an empty path.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
    }
}
