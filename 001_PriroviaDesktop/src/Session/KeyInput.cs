namespace Prirovia.Desktop.Session;

/// <summary>One up-or-down keyboard transition handed to the remote input sink, with its key
/// identity, modifier state, location and composition flag.</summary>
public sealed record SinkKeyEvent(
    bool Down, string? Key, string? Code, bool Repeat,
    bool Shift, bool Control, bool Alt, bool Meta, bool AltGraph, int Location, bool Composing);

/// <summary>Explicit wire contract for the physical frontend's keyboard forwarder.  This is
/// deliberately separate from <see cref="SinkKeyEvent"/>; physical input never composes.</summary>
public sealed record PhysicalKeyInput(
    string Action, string Key, string Code,
    bool Repeat, bool Shift, bool Control, bool Alt, bool Meta, int Location)
{
    /// <summary>
    /// Always false, because physical key input never composes. The flag is kept so that callers
    /// read it the same way as SinkKeyEvent.Composing without carrying state of their own.
    /// </summary>
    public bool IsComposing => false;
}
