using Prirovia.Desktop.Migration;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// The Controller's settings store. Every value people can change in
/// settings lives in its own file under the data root: one value, one file.
/// </summary>
public sealed class FileSettingsStore : ISettingsStore {
    /// <summary>
    /// Null means the Web preview setting lives under Root, like every other setting.
    /// </summary>
    readonly string? hostDataRoot;
    readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Serializes reads and writes of the renderer value store and the
    /// media preference files.
    /// </summary>
    readonly Lock gate = new();

    /// <summary>
    /// <paramref name="userDataRoot"/> is the user's data root (start time,
    /// idle motion, the Robot turn-off switch, diagnostics and the window
    /// placement). <paramref name="hostDataRoot"/> is the root
    /// shared with the embedded Host (the Web preview);
    /// it defaults to <paramref name="userDataRoot"/>.
    /// </summary>
    public FileSettingsStore(string userDataRoot, Func<DateTimeOffset>? clock = null, string? hostDataRoot = null) {
        this.hostDataRoot = hostDataRoot;
        now = clock ?? (() => DateTimeOffset.UtcNow);
        Root = userDataRoot;
    }

    /// <summary>User's data root: one file per setting under it.</summary>
    public string Root { get; }

    /// <summary><c>startup.json</c>.</summary>
    public StartupPreferences ReadStartup()
        => ElectronSettingsFiles.ParseStartup(ReadText(ElectronSettingsFiles.StartupFile, 4096));
    /// <summary><c>startup.json</c>.</summary>
    public void WriteStartup(StartupPreferences value)
        => WriteText(ElectronSettingsFiles.StartupFile, ElectronSettingsFiles.SerializeStartup(value));

    /// <summary><c>robot-hat-settings.json</c>.</summary>
    public bool ReadRobotIdleMotion()
        => ElectronSettingsFiles.ParseRobotIdleMotion(ReadText(ElectronSettingsFiles.RobotHatFile, 1024));
    /// <summary><c>robot-hat-settings.json</c>.</summary>
    public void WriteRobotIdleMotion(bool idleMotion)
        => WriteText(
            ElectronSettingsFiles.RobotHatFile,
            ElectronSettingsFiles.SerializeRobotIdleMotion(idleMotion));

    /// <summary><c>prirovia-appearance.json</c>.</summary>
    public bool ReadRobotEnabled()
        => ElectronSettingsFiles.ParseRobotEnabled(ReadText(ElectronSettingsFiles.DesktopAppearanceFile, 1024));
    /// <summary><c>prirovia-appearance.json</c>.</summary>
    public void WriteRobotEnabled(bool enabled)
        => WriteText(
            ElectronSettingsFiles.DesktopAppearanceFile,
            ElectronSettingsFiles.SerializeRobotEnabled(enabled));

    /// <summary><c>desktop-reminders.json</c>, absent until the user decides.</summary>
    public bool ReadDesktopReminders() {
        // A directory at this path also counts as present.
        var path = Path.Combine(Root, ElectronSettingsFiles.DesktopRemindersFile);
        // ReadText returns null for an absent file and also for a linked, oversized or undecodable
        // one. The separate existence check lets the parser tell "never decided" apart from
        // "present but unreadable".
        return ElectronSettingsFiles.ParseDesktopReminders(
            ReadText(ElectronSettingsFiles.DesktopRemindersFile, 16384),
            Exists(path));
    }
    /// <summary><c>desktop-reminders.json</c>.</summary>
    public void WriteDesktopReminders(bool enabled)
        => WriteText(ElectronSettingsFiles.DesktopRemindersFile,
            ElectronSettingsFiles.SerializeDesktopReminders(enabled));

    /// <summary>The signed-in account's local choice. Not signed in: off.</summary>
    public bool ReadProgramNotifications(string? accountId) {
        // Without an account there is no per-account file, so the setting reads as off.
        if (accountId is null) return false;
        string relative;
        // An account id the file-name builder rejects reads as off instead of throwing. The write
        // path does not catch this exception.
        try { relative = ElectronSettingsFiles.ProgramNotificationsFile(accountId); }
        catch (ArgumentException) { return false; }
        var path = Path.Combine(Root, relative);
        return ElectronSettingsFiles.ParseProgramNotifications(ReadText(relative, 2048), true, Exists(path));
    }

    /// <summary>The signed-in account's own file.</summary>
    public void WriteProgramNotifications(string? accountId, bool codex)
        => WriteText(ElectronSettingsFiles.ProgramNotificationsFile(accountId),
            ElectronSettingsFiles.SerializeProgramNotifications(codex));

    /// <summary>The network settings file.</summary>
    public bool ReadBypassVpn()
        => ElectronSettingsFiles.ParseBypassVpn(ReadText(ElectronSettingsFiles.NetworkSettingsFile, 65536));
    /// <summary>The network settings file.</summary>
    public void WriteBypassVpn(bool enabled)
        => WriteText(ElectronSettingsFiles.NetworkSettingsFile,
            ElectronSettingsFiles.SerializeBypassVpn(enabled));

    /// <summary>
    /// The Web preview setting shared with the Host, under the Host's data
    /// root when one is given.
    /// </summary>
    public bool ReadWebPreview() => Host.Preview.HostWebPreviewSetting.Read(hostDataRoot ?? Root);
    /// <summary>The shared Web preview setting.</summary>
    public void WriteWebPreview(bool enabled)
        => Host.Preview.HostWebPreviewSetting.Write(hostDataRoot ?? Root, enabled);

    /// <summary>
    /// The marker file of a diagnostic switch, aged by its last write time.
    /// A marker that aged out on the read is removed, so a later write
    /// cannot inherit the expiry of a value the user never wrote this time.
    /// </summary>
    public DiagnosticOptIn ReadDiagnostic(DiagnosticSwitch which) {
        var path = Path.Combine(Root, ElectronSettingsFiles.MarkerFile(which));
        var info = new FileInfo(path);
        // A link at the marker path reads as disabled and is never followed for its timestamp.
        if (!info.Exists || info.LinkTarget is not null) return DiagnosticOptIn.Disabled;
        var state = ElectronSettingsFiles.MarkerState(info.LastWriteTimeUtc, now());
        // If the delete fails it is ignored, and the aged-out state is still returned.
        if (!state.Enabled) TryDelete(path);
        return state;
    }

    /// <summary>
    /// Writes the marker for a <c>setDiagnostic</c> request; disabling
    /// removes it. The write restamps the mtime, which measures the next
    /// day's window.
    /// </summary>
    public DiagnosticOptIn WriteDiagnostic(DiagnosticSwitch which, bool enabled) {
        var path = Path.Combine(Root, ElectronSettingsFiles.MarkerFile(which));
        if (!enabled) {
            // Disabling a switch that has no marker is not an error.
            TryDelete(path);
            return DiagnosticOptIn.Disabled;
        }
        Directory.CreateDirectory(Root);
        // The link is removed first so that the empty write creates a regular file under Root
        // instead of writing through the link.
        if (new FileInfo(path).LinkTarget is not null) File.Delete(path);
        File.WriteAllBytes(path, []);
        var stamp = now();
        // The mtime is set from the injected clock, not the real write time. That keeps the
        // returned expiry (stamp + DiagnosticMaxAge) equal to what ReadDiagnostic later derives
        // from the file.
        File.SetLastWriteTimeUtc(path, stamp.UtcDateTime);
        return new DiagnosticOptIn(true, stamp + ElectronSettingsFiles.DiagnosticMaxAge);
    }

    /// <summary>
    /// <c>controller-window-state.json</c>: the window's placement as it was
    /// last left.
    /// </summary>
    public WindowBounds? ReadWindowState()
        => ElectronSettingsFiles.ParseWindowState(ReadText("controller-window-state.json", 1024));

    /// <summary><c>controller-window-state.json</c>.</summary>
    public void WriteWindowState(WindowBounds bounds)
        => WriteText(
            "controller-window-state.json",
            ElectronSettingsFiles.SerializeWindowState(bounds));

    /// <summary>
    /// One key of the renderer's own <c>localStorage</c>, which the page
    /// writes to <see cref="ElectronSettingsFiles.RendererStorageFile"/>.
    /// Unknown keys read as empty.
    /// </summary>
    public string? ReadRendererValue(string key) {
        lock (gate) {
            return ElectronSettingsFiles.ParseRendererStorage(
                ReadText(ElectronSettingsFiles.RendererStorageFile, 2097152))
                .GetValueOrDefault(key);
        }
    }

    /// <summary>
    /// Writes one renderer key, preserving the rest by writing the existing
    /// map back: the page's <c>localStorage</c> object lives in this one
    /// file.
    /// </summary>
    public void WriteRendererValue(string key, string value) {
        // Unknown keys are rejected before the lock, so the file is never touched for them.
        if (!PriroviaLocalStorageKeys.ControllerStore.Contains(key))
            throw new ArgumentException("renderer-storage-key-unknown", nameof(key));
        // The read-modify-write runs under the gate so that two writers of different keys cannot
        // each drop the other's value.
        lock (gate) {
            var values = ElectronSettingsFiles.ParseRendererStorage(
                ReadText(ElectronSettingsFiles.RendererStorageFile, 2097152));
            values[key] = value;
            WriteText(
                ElectronSettingsFiles.RendererStorageFile,
                ElectronSettingsFiles.SerializeRendererStorage(values));
        }
    }

    /// <summary>
    /// Reads the stored media profile for a host from the legacy file plus
    /// the optional v2 file.
    /// </summary>
    public KernelMediaProfile? ReadRemoteMediaProfile(string hostDeviceId) {
        lock (gate) {
            return Session.ControllerMediaPreferences.ReadStored(
                ReadMediaText(),
                ReadMediaText("prirovia-preferences/remote-media-v2.json"),
                hostDeviceId);
        }
    }

    /// <summary>
    /// Writes the legacy file, and the v2 file when it already exists or the
    /// written profile has v2 values.
    /// </summary>
    public KernelMediaProfile WriteRemoteMediaProfile(string hostDeviceId, KernelMediaProfile profile) {
        lock (gate) {
            // Read once and used for two things: as input to the merge and as the test for whether
            // the v2 file already exists.
            var v2Existing = ReadMediaText("prirovia-preferences/remote-media-v2.json");
            var (written, legacyText, v2Text) = Session.ControllerMediaPreferences.Write(
                ReadMediaText(),
                v2Existing,
                hostDeviceId,
                profile);
            // The v2 file is only created once a profile needs it. After it exists, every write
            // keeps it updated.
            if (v2Existing is not null || Session.ControllerMediaPreferences.HasV2Values(written))
                WriteMediaText("prirovia-preferences/remote-media-v2.json", v2Text);
            WriteMediaText("prirovia-preferences/remote-media.json", legacyText);
            return written;
        }
    }

    /// <summary>
    /// Unlike WriteText, a linked file or a directory at the target throws here instead of being
    /// replaced.
    /// </summary>
    void WriteMediaText(string relative, string text) {
        var file = Path.Combine(Root, relative);
        var parent = Path.GetDirectoryName(file)!;
        Directory.CreateDirectory(parent);
        // Checked after CreateDirectory, because the parent may already have existed as a link.
        if (new DirectoryInfo(parent).LinkTarget is not null)
            throw new IOException("controller-media-preferences-directory-untrusted");
        var info = new FileInfo(file);
        if (info.Exists && info.LinkTarget is not null)
            throw new IOException("controller-media-preferences-file-untrusted");
        if (Directory.Exists(file))
            throw new IOException("controller-media-preferences-file-untrusted");
        File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
    }

    string? ReadMediaText(string relative = "prirovia-preferences/remote-media.json") {
        var directory = new DirectoryInfo(Path.GetDirectoryName(Path.Combine(Root, relative))!);
        // A missing or linked preferences directory reads as no stored profile.
        if (!directory.Exists || directory.LinkTarget is not null) return null;
        return ReadText(relative, 16384);
    }

    /// <summary>
    /// A directory at the path counts as existing.
    /// </summary>
    static bool Exists(string path)
        => File.Exists(path) || Directory.Exists(path);

    string? ReadText(string relative, long maxBytes) {
        var info = new FileInfo(Path.Combine(Root, relative));
        // Links and files beyond the size bound read as absent.
        try {
            // The bound is inclusive: a 4096-byte startup.json is read, and a 4097-byte one reads
            // as absent.
            if (!info.Exists || info.LinkTarget is not null || info.Length > maxBytes) return null;
            // throwOnInvalidBytes turns bad UTF-8 into an exception, so it lands in the catch
            // below instead of coming back as replacement characters.
            return File.ReadAllText(
                info.FullName,
                new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true));
        }
        // Invalid UTF-8 must degrade to the same defaults an unreadable file
        // folds to, not propagate out of the read.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.DecoderFallbackException)
        { return null; }
    }

    void WriteText(string relative, string text) {
        var file = Path.Combine(Root, relative);
        var parent = Path.GetDirectoryName(file)!;
        Directory.CreateDirectory(parent);
        // Refuses to write through a linked parent directory.
        if (new DirectoryInfo(parent).LinkTarget is not null)
            throw new IOException("preferences-directory-untrusted");
        var info = new FileInfo(file);
        // A linked file is deleted so the write creates a regular file instead of following the
        // link.
        if (info.LinkTarget is not null)
            File.Delete(file);
        // Written without a byte-order mark.
        File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Only files are deleted; a directory at the path is left in place.
    /// </summary>
    static void TryDelete(string path) {
        try {
            if (File.Exists(path)) File.Delete(path);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Best effort.
        }
    }
}
