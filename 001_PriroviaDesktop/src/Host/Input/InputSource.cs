using System.Drawing;

namespace Prirovia.Desktop.Host.Input;

/// <summary>
/// A source input can target: the primary screen by its display id, or a display by its screen
/// bounds in virtual-screen pixels.
/// </summary>
public sealed record InputSource(string Id, string Name, string? DisplayId, Rectangle? Bounds = null);

/// <summary>A host screen point in whole virtual-screen pixels.</summary>
public readonly record struct DisplayPoint(int X, int Y);
