namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>The owner of the attached terminal surface: its device id and display name.</summary>
public sealed record TerminalPanelHost(string DeviceId, string DisplayName);
