/*
 * Represents a media session whose peer connection runs on the far side of a broker link. Local
 * SDP answers, ICE candidates and relay credentials go out as link requests. Incoming peer
 * messages are validated and then handed to the options' OnPeer callback. After Opened, a 250 ms
 * timer re-reads the lease authority and notifies the remote side only when the lease has
 * noticeably changed. Close and RemoteClosed both end the session at most once, and only Close
 * sends media-close and calls Server.Forget.
 */
using System.Text;
using System.Text.Json.Nodes;
using Prirovia.Desktop.Kernel;
using Prirovia.Desktop.Media;

namespace Prirovia.Desktop.Processes;

internal sealed class RemoteNativeMedia : IDesktopKernelNativeMedia
{
    private readonly NativeMediaProcessOptions options;
    private Action? cancelSync;
    /// <summary>
    /// These three fields hold the last recorded lease snapshot and the monotonic time it was
    /// taken. SyncLease extrapolates from this snapshot to decide whether a new notification is
    /// needed.
    /// </summary>
    private string? sentExpiry;
    private double sentRemaining;
    private double sentAt;

    public RemoteNativeMedia(SurfaceBrokerServer server, long id, NativeMediaProcessOptions options)
    {
        Server = server;
        Id = id;
        this.options = options;
    }

    public SurfaceBrokerServer Server { get; }
    public long Id { get; }
    public bool Closed { get; private set; }
    public bool FromStandby { get; private set; }
    /// <summary>
    /// Reading this property always throws.
    /// </summary>
    public INativeMediaTransport Transport => throw new InvalidOperationException("surface-media-transport-remote");

    internal void Opened(bool fromStandby)
    {
        FromStandby = fromStandby;
        try
        {
            var authority = options.Authority();
            sentExpiry = authority.ExpiresAt;
            sentRemaining = authority.RemainingLeaseMs;
            sentAt = MonoClock.NowMs;
        }
        catch
        {
            // If the authority lookup fails while opening, the session closes before the timer is
            // scheduled, so SyncLease never runs.
            Close();
            return;
        }
        cancelSync = Kernel.KernelLoop.Interval(SyncLease, 250);
    }

    private void SyncLease()
    {
        if (Closed)
        {
            return;
        }
        NativeMediaAuthority authority;
        try
        {
            authority = options.Authority();
        }
        catch
        {
            Close();
            return;
        }
        // Worked example: 10000 ms was recorded at t=0, so at t=3000 the estimate is 7000. With
        // the same expiry, a reported 6500 (a 500 ms gap) is skipped, while 5800 (a 1200 ms gap)
        // triggers a notification.
        var estimate = sentRemaining - (MonoClock.NowMs - sentAt);
        if (authority.ExpiresAt == sentExpiry && Math.Abs(estimate - authority.RemainingLeaseMs) < 1000)
        {
            return;
        }
        sentExpiry = authority.ExpiresAt;
        sentRemaining = authority.RemainingLeaseMs;
        sentAt = MonoClock.NowMs;
        Server.Link.Notify("media-lease", new JsonObject
        {
            ["mediaId"] = Id,
            ["remainingMs"] = Math.Floor(authority.RemainingLeaseMs),
            ["expiresAt"] = authority.ExpiresAt,
        });
    }

    /// <summary>
    /// This returns a faulted task instead of throwing synchronously, so the caller sees the error
    /// only when it awaits.
    /// </summary>
    public Task OfferAsync() =>
        Task.FromException(new InvalidOperationException("surface-media-offer-local"));

    public async Task AnswerAsync(string sdp)
    {
        if (Closed)
        {
            throw new NativeMediaException("desktop-native-media-closed");
        }
        await Server.Link.Request("media-answer", new JsonObject
        {
            ["mediaId"] = Id,
            ["sdp"] = sdp,
        });
    }

    public async Task CandidateAsync(string candidate, string mid, int? mline, string? usernameFragment)
    {
        if (Closed)
        {
            throw new NativeMediaException("desktop-native-media-closed");
        }
        await Server.Link.Request("media-ice", new JsonObject
        {
            ["mediaId"] = Id,
            ["candidate"] = candidate,
            ["mid"] = mid,
            ["mline"] = mline,
            ["ufrag"] = usernameFragment,
        });
    }

    public Func<string, string, Task> RefreshRelayCredential =>
        async (username, credential) =>
        {
            if (Closed)
            {
                throw new NativeMediaException("desktop-native-media-closed");
            }
            await Server.Link.Request("media-relay", new JsonObject
            {
                ["mediaId"] = Id,
                ["username"] = username,
                ["credential"] = credential,
            });
        };

    internal void Peer(JsonObject message)
    {
        if (Closed)
        {
            return;
        }
        try
        {
            var kind = (int)SurfaceBrokerProtocol.Integer(message["kind"], 0, 6);
            // Because "and" binds tighter than "or", this rejects negative values and anything
            // above 1 except 6. Only kinds 0, 1 and 6 pass.
            if (kind is < 0 or > 1 and not 6)
            {
                throw SurfaceBrokerProtocol.Invalid();
            }
            var textValue = kind == 6 ? "" : SurfaceBrokerProtocol.RequiredText(message, "text", 98304);
            var textBytes = Encoding.UTF8.GetBytes(textValue);
            // The byte limit depends on the kind: 4096 for kind 1, 98304 for kind 0, and 0 for
            // kind 6. Kind 6 always carries empty text.
            var limit = kind switch
            {
                1 => 4096,
                0 => 98304,
                _ => 0,
            };
            // The text limit is measured in UTF-8 bytes. For example, 2000 three-byte characters
            // (6000 bytes) fail for kind 1. Kinds 0 and 1 must also be non-empty.
            if (textBytes.Length > limit || limit > 0 && textBytes.Length == 0)
            {
                throw SurfaceBrokerProtocol.Invalid();
            }
            var mid = message["mid"] is null ? "" : SurfaceBrokerProtocol.RequiredText(message, "mid", 128);
            var mline = message["mline"] is null ? null : (int?)SurfaceBrokerProtocol.Integer(message["mline"], 0, 8);
            // An absent ufrag becomes null, but a present ufrag must be non-empty.
            var ufrag = message["ufrag"] is null
                ? null
                : SurfaceBrokerProtocol.Text(message, "ufrag", 256) is { Length: > 0 } parsedUfrag
                    ? parsedUfrag
                    : throw SurfaceBrokerProtocol.Invalid();
            options.OnPeer(new NativePeerEvent(kind, 0, 0, 0, mid, mline, ufrag, false, textBytes));
        }
        catch
        {
            // Any malformed field closes the whole session, which also notifies the remote side.
            Close();
        }
    }

    /// <summary>
    /// This path runs when the remote side has already ended the session, so unlike Close it sends
    /// no media-close and does not call Server.Forget.
    /// </summary>
    internal void RemoteClosed()
    {
        if (Closed)
        {
            return;
        }
        Closed = true;
        cancelSync?.Invoke();
        cancelSync = null;
        try
        {
            options.OnClosed();
        }
        catch
        {
        }
    }

    public void Close()
    {
        if (Closed)
        {
            return;
        }
        // Closed is set before the timer is cancelled and callbacks run, so a re-entrant Close or
        // a pending SyncLease returns immediately.
        Closed = true;
        cancelSync?.Invoke();
        cancelSync = null;
        Server.Link.Notify("media-close", new JsonObject { ["mediaId"] = Id });
        Server.Forget(this);
        // Any exception thrown by OnClosed is swallowed, so Close itself never fails after the
        // link notification.
        try
        {
            options.OnClosed();
        }
        catch
        {
        }
    }
}
