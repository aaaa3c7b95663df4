/*
 * Wraps a native media object that is attached after construction, and tracks the lease granted to
 * it: a remaining time in milliseconds, measured from a monotonic receipt time, plus an optional
 * expiry string. Transport-facing calls forward to the attached inner media and throw the closed
 * code while nothing is attached. The JSON-returning variants await the inner call and then return
 * an empty object. Authority reports the lease time still left, and Lease renews it. Closing from
 * the owner cancels the signal token before closing the inner media.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;
using SendOrPostCallback = System.Threading.SendOrPostCallback;
using SynchronizationContext = System.Threading.SynchronizationContext;

namespace Prirovia.Desktop.Processes;

/// One desktop-owned media cell. It wraps the created native media and tracks the lease
/// authority granted to it.
internal sealed class LocalSurfaceMedia(
    long id,
    string sessionKey,
    double remainingMs,
    string? expiresAt,
    Action onOfferSent
) : IDesktopKernelNativeMedia, IDesktopKernelMediaStats
{
    private Action? offerSent = onOfferSent;
    private readonly CancellationTokenSource abort = new();

    /// <summary>
    /// Returns null once the local flag is set, or when the inner media does not also expose stats.
    /// </summary>
    public Task<IReadOnlyList<IReadOnlyDictionary<string, object>>>? GetStatsAsync() =>
        closed ? null : (inner as IDesktopKernelMediaStats)?.GetStatsAsync();
    private IDesktopKernelNativeMedia? inner;
    private double remaining = remainingMs;
    private double receivedAt = MonoClock.NowMs;
    private string? expiry = expiresAt;
    private bool closed;
    public long Id { get; } = id;
    public string SessionKey { get; } = sessionKey;
    public bool Created => inner is not null;
    public CancellationToken Signal => abort.Token;
    /// <summary>
    /// Also reports closed when the inner media closed on its own, even though the local flag is
    /// still false.
    /// </summary>
    public bool Closed => closed || (inner?.Closed ?? false);
    public bool FromStandby => inner?.FromStandby ?? false;
    public INativeMediaTransport Transport => (inner ?? throw new NativeMediaException("desktop-native-media-closed")).Transport;

    public NativeMediaAuthority Authority()
    {
        if (closed) throw new NativeMediaException("desktop-native-media-closed");
        // Example: remaining 30000 received at 1000 gives left 10000 at time 21000; at 31000 left
        // is 0, so the call throws. The negated comparison also rejects NaN.
        var left = remaining - (MonoClock.NowMs - receivedAt);
        if (!(left > 0)) throw new NativeMediaException("desktop-native-media-closed");
        return new NativeMediaAuthority(left, expiry);
    }
    public void Lease(double remainingMs, string? expiresAt)
    {
        // Resetting the receipt time makes the new remaining value count down from now, not from
        // the first lease.
        remaining = remainingMs;
        expiry = expiresAt;
        receivedAt = MonoClock.NowMs;
    }
    public void Attach(IDesktopKernelNativeMedia created) => inner = created;
    public void MarkClosed() => closed = true;
    public void OfferSent()
    {
        // Callback failures are swallowed so they cannot interrupt whoever reports the offer.
        try { offerSent?.Invoke(); } catch { }
    }
    public void CloseFromOwner()
    {
        // Repeat calls return at once. The token is cancelled before the inner close, so observers
        // of Signal see the cancellation even if the inner close throws.
        if (closed) return;
        closed = true;
        try { abort.Cancel(); }
        catch (ObjectDisposedException) { }
        inner?.Close();
    }
    public Task OfferAsync() => (inner ?? throw new NativeMediaException("desktop-native-media-closed")).OfferAsync();
    public async Task<JsonObject> Answer(string sdp)
    {
        await (inner ?? throw new NativeMediaException("desktop-native-media-closed")).AnswerAsync(sdp);
        return [];
    }
    public async Task<JsonObject> Candidate(string candidate, string? mid, int? mline, string? ufrag)
    {
        await (inner ?? throw new NativeMediaException("desktop-native-media-closed")).CandidateAsync(candidate, mid, mline, ufrag);
        return [];
    }
    public async Task<JsonObject> Relay(string? username, string? credential)
    {
        // A missing refresh delegate fails with the invalid code rather than the closed one. Null
        // username or credential values are passed through as they are.
        await ((inner ?? throw new NativeMediaException("desktop-native-media-closed")).RefreshRelayCredential
            ?? throw new NativeMediaException("desktop-native-media-invalid"))(username!, credential!);
        return [];
    }
    public Task AnswerAsync(string sdp) => (inner ?? throw new NativeMediaException("desktop-native-media-closed")).AnswerAsync(sdp);
    public Task CandidateAsync(string candidate, string? mid, int? mline, string? usernameFragment) =>
        (inner ?? throw new NativeMediaException("desktop-native-media-closed")).CandidateAsync(candidate, mid, mline, usernameFragment);
    public Func<string, string, Task>? RefreshRelayCredential => inner?.RefreshRelayCredential;
    public void Close()
    {
        // With nothing attached, the owner path sets the flag and cancels the signal. With media
        // attached, only the inner media is closed, and Closed then reports through it.
        if (inner is null) { CloseFromOwner(); return; }
        inner.Close();
    }
}
