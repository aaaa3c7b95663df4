using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.Input;

/// <summary>
/// The input context of a source: "standard" on the user's desktop, "secure" while the desktop is
/// locked and the login screen takes the input.
/// </summary>
public sealed record KernelInputContext(string SourceId, double SourceEpoch, string InputMode);

/// <summary>
/// Names the local desktop input is going to. Every lock and unlock replaces the token, so input
/// prepared for one desktop is refused on the next.
/// </summary>
public sealed class KernelDesktopInputBoundary
{
    private object current = new();

    public object Current() => Volatile.Read(ref current);

    internal void Advance() => Volatile.Write(ref current, new object());
}

public sealed class KernelInputContextProvider
{
    private readonly WindowsHostInput host;
    private readonly bool privileged;

    internal KernelInputContextProvider(WindowsHostInput host, bool privileged)
    {
        this.host = host;
        this.privileged = privileged;
    }

    /// <summary>
    /// Narrows a check to the ordinary desktop: it fails once the desktop locks or changes.
    /// </summary>
    public Func<bool> Ordinary(Func<bool> stillAllowed)
    {
        var boundary = host.DesktopBoundary.Current();
        return () => stillAllowed() && !host.LocalDesktopLocked() && host.DesktopBoundary.Current() == boundary;
    }

    /// <summary>
    /// Reads the context and makes it ready: on a locked desktop the login screen's input is
    /// prepared first, which only a host that composes the login screen can do.
    /// </summary>
    public async Task<KernelInputContext> ReadReady(string sourceId, double sourceEpoch, Func<bool> allowed, Func<Func<bool>, Task> prepareSecure)
    {
        var boundary = host.DesktopBoundary.Current();
        bool Current() => allowed() && host.DesktopBoundary.Current() == boundary;
        if (!Current()) throw new InvalidOperationException("kernel-context-retired");
        if (!host.LocalDesktopLocked()) return new(sourceId, sourceEpoch, "standard");
        if (!privileged) throw new InvalidOperationException("login-input-unavailable");
        await prepareSecure(Current);
        return Current() ? new(sourceId, sourceEpoch, "secure") : throw new InvalidOperationException("kernel-context-retired");
    }
}

/// <summary>
/// Asks the helper whether the foreground window has a focused editable control.
/// </summary>
public sealed class KernelFocusedInputProbe
{
    private readonly WindowsHostInput host;

    internal KernelFocusedInputProbe(WindowsHostInput host) => this.host = host;

    public async Task<bool> Query(Func<bool> current, bool forMagicButtons)
    {
        if (host.LocalDesktopLocked() || !current()) return false;
        JsonObject reply = await host.Helper.Run(forMagicButtons ? ["foreground-input-method", "magic-buttons"] : ["foreground-input-method"], current);
        return JsJson.Bool((reply["payload"] as JsonObject ?? reply)["editable"]) == true;
    }
}
