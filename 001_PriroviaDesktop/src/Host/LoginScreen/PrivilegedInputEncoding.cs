using System.Buffers.Binary;
using System.Globalization;

namespace Prirovia.Desktop.Host.LoginScreen;

/// <summary>
/// Binary form of one privileged input operation as the extension receives it: a format byte (1),
/// an operation byte, then little-endian fields.
/// <list type="bullet">
/// <item>1 login-scalar: u32 Unicode scalar</item>
/// <item>2 login-key: u16 virtual key, u16 modifier bits</item>
/// <item>3 pointer-move: i32 x, i32 y</item>
/// <item>4 pointer-button: i32 x, i32 y, u8 button (0 left, 1 right, 2 middle), u8 down</item>
/// <item>5 wheel: i32 x, i32 y, i32 delta</item>
/// </list>
/// Coordinates are virtual-screen pixels. A malformed or unknown command encodes to null.
/// </summary>
public static class PrivilegedInputEncoding
{
    /// <summary>Modifier bits folded into a key press: shift 1, ctrl 2, alt 4, Windows key 8.</summary>
    public static readonly IReadOnlyDictionary<string, int> ModifierCodeTable = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["ShiftLeft"] = 1, ["ShiftRight"] = 1, ["ControlLeft"] = 2, ["ControlRight"] = 2,
        ["AltLeft"] = 4, ["AltRight"] = 4, ["MetaLeft"] = 8, ["MetaRight"] = 8,
    };

    private static readonly Dictionary<string, int> Named = new(StringComparer.Ordinal)
    {
        ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Enter"] = 0x0D, ["NumpadEnter"] = 0x0D, ["Pause"] = 0x13,
        ["CapsLock"] = 0x14, ["Escape"] = 0x1B, ["Space"] = 0x20, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        ["End"] = 0x23, ["Home"] = 0x24, ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27,
        ["ArrowDown"] = 0x28, ["PrintScreen"] = 0x2C, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
        ["MetaLeft"] = 0x5B, ["MetaRight"] = 0x5C, ["ContextMenu"] = 0x5D, ["NumpadMultiply"] = 0x6A,
        ["NumpadAdd"] = 0x6B, ["NumpadSubtract"] = 0x6D, ["NumpadDecimal"] = 0x6E, ["NumpadDivide"] = 0x6F,
        ["NumLock"] = 0x90, ["ScrollLock"] = 0x91, ["ShiftLeft"] = 0xA0, ["ShiftRight"] = 0xA1,
        ["ControlLeft"] = 0xA2, ["ControlRight"] = 0xA3, ["AltLeft"] = 0xA4, ["AltRight"] = 0xA5,
        ["Semicolon"] = 0xBA, ["Equal"] = 0xBB, ["Comma"] = 0xBC, ["Minus"] = 0xBD, ["Period"] = 0xBE,
        ["Slash"] = 0xBF, ["Backquote"] = 0xC0, ["BracketLeft"] = 0xDB, ["Backslash"] = 0xDC,
        ["BracketRight"] = 0xDD, ["Quote"] = 0xDE, ["IntlBackslash"] = 0xE2,
    };

    /// <summary>
    /// The Windows virtual key for a physical key code (KeyboardEvent.code), or null for a key
    /// that has none.
    /// </summary>
    public static int? KeyValue(string code)
    {
        if (Named.TryGetValue(code, out var value)) return value;
        if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal) && code[3] is >= 'A' and <= 'Z') return code[3];
        if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal) && code[5] is >= '0' and <= '9') return code[5];
        if (code.Length == 7 && code.StartsWith("Numpad", StringComparison.Ordinal) && code[6] is >= '0' and <= '9') return 0x60 + code[6] - '0';
        return code.Length is 2 or 3 && code[0] == 'F' && int.TryParse(code.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24
            ? 0x6F + n : null;
    }

    /// <summary>
    /// Login-screen operations (login-scalar, login-key) and the pointer operations, which work on
    /// the login screen too.
    /// </summary>
    public static byte[]? EncodeLoginScreenInput(IReadOnlyList<string> command)
    {
        switch (command.Count > 0 ? command[0] : "")
        {
            case "login-scalar" when command.Count == 2 && Int(command[1]) is { } scalar &&
                scalar is >= 0x20 and <= 0x10FFFF and not (>= 0x7F and <= 0x9F) and not (>= 0xD800 and <= 0xDFFF):
                var text = Operation(1, 4);
                BinaryPrimitives.WriteUInt32LittleEndian(text.AsSpan(2), (uint)scalar);
                return text;
            case "login-key" when command.Count == 3 && Int(command[1]) is { } key && key is >= 1 and <= 0xFE &&
                Int(command[2]) is { } modifiers && modifiers is >= 0 and <= 15:
                var press = Operation(2, 4);
                BinaryPrimitives.WriteUInt16LittleEndian(press.AsSpan(2), (ushort)key);
                BinaryPrimitives.WriteUInt16LittleEndian(press.AsSpan(4), (ushort)modifiers);
                return press;
            default:
                return EncodeAdminPointer(command);
        }
    }

    /// <summary>
    /// pointer-move x y, pointer-button left|right|middle down|up x y, and wheel x y delta.
    /// </summary>
    public static byte[]? EncodeAdminPointer(IReadOnlyList<string> command)
    {
        switch (command.Count > 0 ? command[0] : "")
        {
            case "pointer-move" when command.Count == 3 && Point(command, 1) is var (x, y):
                return Pointer(3, 8, x, y);
            case "pointer-button" when command.Count == 5 && Point(command, 3) is var (x, y) &&
                Array.IndexOf(["left", "right", "middle"], command[1]) is var button and >= 0 && command[2] is "down" or "up":
                var pressed = Pointer(4, 10, x, y);
                pressed[10] = (byte)button;
                pressed[11] = command[2] == "down" ? (byte)1 : (byte)0;
                return pressed;
            case "wheel" when command.Count == 4 && Point(command, 1) is var (x, y) && Int(command[3]) is { } delta:
                var wheel = Pointer(5, 12, x, y);
                BinaryPrimitives.WriteInt32LittleEndian(wheel.AsSpan(10), delta);
                return wheel;
            default:
                return null;
        }
    }

    private static byte[] Operation(byte kind, int fields) => [1, kind, .. new byte[fields]];

    private static byte[] Pointer(byte kind, int fields, int x, int y)
    {
        var operation = Operation(kind, fields);
        BinaryPrimitives.WriteInt32LittleEndian(operation.AsSpan(2), x);
        BinaryPrimitives.WriteInt32LittleEndian(operation.AsSpan(6), y);
        return operation;
    }

    private static (int X, int Y)? Point(IReadOnlyList<string> command, int at) =>
        Int(command[at]) is { } x && Int(command[at + 1]) is { } y ? (x, y) : null;

    private static int? Int(string text) =>
        int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;
}
