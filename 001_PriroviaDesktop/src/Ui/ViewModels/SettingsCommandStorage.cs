using Prirovia.Desktop.Terminal;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>
/// Adapts the settings store to the terminal command-history storage contract.
/// </summary>
public sealed class SettingsCommandStorage : ITerminalCommandStorage
{
    private ISettingsStore store;

    public SettingsCommandStorage(ISettingsStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Returns null when the renderer settings hold no value for the key.
    /// </summary>
    public string? GetItem(string key) => store.ReadRendererValue(key);

    /// <summary>
    /// Writes go straight to the renderer settings store, overwriting any earlier value for the
    /// key.
    /// </summary>
    public void SetItem(string key, string value) => store.WriteRendererValue(key, value);
}
