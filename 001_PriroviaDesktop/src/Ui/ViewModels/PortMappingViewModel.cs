/*
 * Immutable records of display-ready port-mapping values; LocalPort, Extra and Action may be null.
 */
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui.ViewModels;

public sealed record PortMappingRow(int RemotePort, string Title, string Subtitle, string Tone, bool On, bool Paused, bool Manual, int? LocalPort, string Address, bool CanToggle);
public sealed record PortMappingBanner(string Kind, string Title, string Body, string? Extra, string? Action, bool Spinner);
