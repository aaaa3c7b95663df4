namespace Prirovia.Desktop.Media;

/// <summary>A native media failure, carried as a stable code.</summary>
public sealed class NativeMediaException(string code) : Exception(code)
{
    public static NativeMediaException InvalidError() => new("desktop-native-media-invalid");
}
