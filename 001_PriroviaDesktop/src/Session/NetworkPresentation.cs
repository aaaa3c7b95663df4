/*
 * Immutable positional record whose four values each default to null when omitted.
 */
namespace Prirovia.Desktop.Session;

public sealed record NetworkPresentation(
    double? Fps = null,
    double? ReceiveProcessingMs = null,
    string? Decoder = null,
    string? ReceiveToDrawMedian = null);
