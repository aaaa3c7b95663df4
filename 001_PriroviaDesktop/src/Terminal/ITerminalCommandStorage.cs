/*
 * Declares string key-value storage for terminal commands, and the fixed lowercase state strings a
 * terminal reports.
 */
namespace Prirovia.Desktop.Terminal;

public interface ITerminalCommandStorage
{
    /// <summary>
    /// The nullable return lets an implementation report a key with no stored value.
    /// </summary>
    string? GetItem(string key);

    void SetItem(string key, string value);
}

public static class TerminalStates
{
    public const string Connecting = "connecting";
    public const string Ready = "ready";
    public const string Exited = "exited";
    public const string Ended = "ended";
    public const string Blocked = "blocked";
    public const string Failed = "failed";
}
