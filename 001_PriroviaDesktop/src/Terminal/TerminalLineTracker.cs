namespace Prirovia.Desktop.Terminal;

/// <summary>
/// The command line being typed into a remote terminal, as far as this side can follow it. Any
/// key it cannot follow (arrows, completion, multi-line input) makes the line unknown until the
/// next Enter, so nothing half-known is ever recorded.
/// </summary>
public sealed class TerminalLineTracker
{
    private readonly System.Text.StringBuilder text = new();
    private bool unknown;

    public void Text(string typed)
    {
        if (!unknown) text.Append(typed);
    }

    public void Backspace()
    {
        // A backspace on an empty line may reach into the prompt or an earlier line.
        if (text.Length == 0) unknown = true;
        else if (!unknown) text.Remove(text.Length - 1, char.IsLowSurrogate(text[^1]) && text.Length > 1 ? 2 : 1);
    }

    public void Unknown() => unknown = true;

    /// <summary>The submitted line, trimmed, or null when it is unknown or blank; the next line starts empty.</summary>
    public string? Enter()
    {
        var line = unknown ? null : text.ToString().Trim();
        Reset();
        return string.IsNullOrEmpty(line) ? null : line;
    }

    public void Reset()
    {
        text.Clear();
        unknown = false;
    }
}
