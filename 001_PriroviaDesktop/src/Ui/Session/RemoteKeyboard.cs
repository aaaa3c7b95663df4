// Physical keys the controller forwards to the host while keyboard capture is on.
namespace Prirovia.Desktop.Ui.Session;

public static class RemoteKeyboard
{
    /// <summary>How often a captured keyboard tells the host it is still held.</summary>
    public const int HeartbeatMs = 1_000;

    private static readonly HashSet<string> Named = new(StringComparer.Ordinal)
    {
        "Escape", "Tab", "Enter", "Backspace", "Delete", "Insert", "Home", "End", "PageUp", "PageDown",
        "ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown", "CapsLock", "NumLock", "ScrollLock", "Pause",
        "PrintScreen", "ContextMenu", "Space", "ShiftLeft", "ShiftRight", "ControlLeft", "ControlRight",
        "AltLeft", "AltRight", "MetaLeft", "MetaRight", "Backquote", "Minus", "Equal", "BracketLeft",
        "BracketRight", "Backslash", "Semicolon", "Quote", "Comma", "Period", "Slash", "IntlBackslash",
        "NumpadAdd", "NumpadSubtract", "NumpadMultiply", "NumpadDivide", "NumpadDecimal", "NumpadEnter",
    };

    /// <summary>
    /// The key code sent to the host for a physical key (the key's position, as in
    /// <c>KeyboardEvent.code</c>), or null for a key that is not forwarded. A key pressed while a
    /// composition is open belongs to the composition, so it is never forwarded.
    /// </summary>
    public static string? MapPhysicalKeyCode(string? code, bool composing)
    {
        if (composing || string.IsNullOrEmpty(code)) return null;
        if (Named.Contains(code)) return code;
        if (code.Length == 4 && code.StartsWith("Key", StringComparison.Ordinal) && code[3] is >= 'A' and <= 'Z') return code;
        if (code.Length == 6 && code.StartsWith("Digit", StringComparison.Ordinal) && code[5] is >= '0' and <= '9') return code;
        if (code.Length == 7 && code.StartsWith("Numpad", StringComparison.Ordinal) && code[6] is >= '0' and <= '9') return code;
        return code.Length is 2 or 3 && code[0] == 'F' && int.TryParse(code.AsSpan(1), out var n) && n is >= 1 and <= 24 ? code : null;
    }
}
