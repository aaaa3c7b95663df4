namespace Prirovia.Desktop.Ui.ViewModels;

/// <summary>One row of the login-device screen. Online is the online signal; Current is the
/// row for this device; Kind is the device kind.</summary>
public sealed record LoginDeviceRow(string DeviceId, string Name, string Subtitle, bool Online, bool Current, string Kind);
