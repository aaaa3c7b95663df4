/*
 * A clipboard image reports whether it is empty and its size; the writer writes a decoded PNG.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Service;

public interface IClipboardImage
{
    bool IsEmpty { get; }
    int Width { get; }
    int Height { get; }
}

public interface IClipboardPngWriter
{
    void Write(DecodedPng image);
}
