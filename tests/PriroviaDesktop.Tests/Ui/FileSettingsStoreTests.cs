using Prirovia.Desktop.Migration;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Xunit;

namespace Prirovia.Desktop.Tests.Ui;

/// <summary>
/// Each test gets its own temporary settings directory, and Dispose deletes it with everything
/// written into it.
/// </summary>
public sealed class FileSettingsStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("prirovia-settings-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void WrittenSettingsReadBackFromTheirFiles()
    {
        var store = new FileSettingsStore(root);
        store.WriteStartup(new StartupPreferences(false, false));
        store.WriteRendererValue(PriroviaLocalStorageKeys.TerminalCommands, "{}");
        // A second store over the same directory has to read the values back from the files, not
        // from the first store's memory.
        var again = new FileSettingsStore(root);
        Assert.Equal(new StartupPreferences(false, false), again.ReadStartup());
        Assert.Equal("{}", again.ReadRendererValue(PriroviaLocalStorageKeys.TerminalCommands));
        // Renderer values are only accepted under known keys, and an unknown key throws.
        Assert.Throws<ArgumentException>(() => again.WriteRendererValue("unknown.key", "x"));
    }

    [Theory]
    [InlineData("{\"schemaVersion\":2,\"automaticAccountRestore\":false}")]
    [InlineData("{not json")]
    public void ADamagedFileReadsAsTheDefaults(string damaged)
    {
        var store = new FileSettingsStore(root);
        store.WriteStartup(new StartupPreferences(false, false));
        // A schema version the store does not read and text that is not JSON both fall back to the
        // defaults. The inline strings are plain ASCII, so one byte per char is their exact
        // encoding.
        File.WriteAllBytes(Path.Combine(root, ElectronSettingsFiles.StartupFile), damaged.Select(c => (byte)c).ToArray());
        Assert.Equal(StartupPreferences.Default, store.ReadStartup());
    }
}
