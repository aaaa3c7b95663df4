/*
 * Gates optional kernel capabilities and picks the native voice source for a session. Non-optional
 * capabilities always pass; a native voice result needs win32, a current state and an authorized
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirovia.Desktop.Host.Authorization;

public sealed record KernelVoiceSource(string SourceId, double SourceEpoch);

public sealed record KernelVoiceSession(string SessionId, double Generation);

public sealed record KernelNativeVoiceSourceResult(
    string SourceId,
    double SourceEpoch,
    bool OrdinaryDesktop);

public static class SessionKernelNativeVoiceContext
{
    private static readonly string[] Optional = new[]
    {
        "audio.microphone", "system.restart", "system.shutdown",
        "system.sleep", "system.wake",
    };

    /// <summary>
    /// audio.microphone may pass without being available when native voice is ready and
    /// input.control is also requested.
    /// </summary>
    public static bool KernelOptionalCapabilitiesAvailable(
        IReadOnlyList<string> requested,
        IReadOnlyList<string> available,
        bool nativeVoiceReady
    ) => requested.All(capability =>
        !Optional.Contains(capability) ||
        available.Contains(capability) ||
        capability == "audio.microphone" &&
        nativeVoiceReady &&
        requested.Contains("input.control"));

    /// <summary>
    /// The checks short-circuit, so inputAuthorized and desktopLocked run only when the earlier
    /// checks pass. OrdinaryDesktop is true when the desktop is not locked.
    /// </summary>
    public static KernelNativeVoiceSourceResult? KernelNativeVoiceSource(
        string platform,
        bool current,
        KernelVoiceSource? source,
        KernelVoiceSession? session,
        Func<string, double, bool> inputAuthorized,
        Func<bool> desktopLocked
    ) => platform != "win32" || !current || source is null || session is null ||
           !inputAuthorized(session.SessionId, session.Generation)
        ? null
        : new KernelNativeVoiceSourceResult(
            source.SourceId,
            source.SourceEpoch,
            !desktopLocked());
}
