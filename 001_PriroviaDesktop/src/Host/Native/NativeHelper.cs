/*
 * Run executes a native helper with arguments and an optional allowed check, returning JSON. The
 * child exposes exit state, stdout line, stderr, stdin error, error, exit and close events, and
 * Begin, Write, Kill and EndInput controls. CrtSlot names three stream roles.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Native;

public enum CrtSlot
{
    Ignore,
    ToChild,
    FromChild
}

public interface INativeHelper
{
    Task<JsonObject> Run(IReadOnlyList<string> arguments, Func<bool> allowed = null);
}

// Child process running a native helper.
public interface INativeHelperChild
{
    int? ExitCode { get; }
    bool HasExited { get; }
    bool HasPid { get; }
    event Action<string> StdoutLine;
    event Action<string> StderrData;
    event Action<Exception> StdinError;
    event Action<Exception> Error;
    event Action<int?> Exit;
    event Action<int?> Close;
    void Begin();
    void Write(string text, Action<Exception> done);
    void Kill();
    void EndInput();
}
