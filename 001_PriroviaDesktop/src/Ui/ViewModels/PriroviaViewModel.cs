/*
 * Declares immutable view records that carry display data for device rows, local information rows
 * and operation feedback, with optional tone, copy and auto-dismiss settings.
 */
namespace Prirovia.Desktop.Ui.ViewModels;

public sealed record DeviceRowView(
    string DeviceId,
    string Name,
    string Meta,
    bool Online,
    bool Laptop,
    string ConnectLabel,
    bool ConnectEnabled,
    bool Selected,
    bool Checking = false);

public sealed record LocalInfoRow(string Label, string Value, UiTone? Tone = null, bool Copy = false);
public sealed record OperationFeedback(string Title, string Detail, TimeSpan? AutoDismiss);
