/*
 * Tracks whether the connected-control notice should appear for the current token, and ties it to
 * the first surface generation that asks for it. Observe resets everything when the token changes.
 * Dismiss and Shown only count for the token and generation that currently own the notice.
 */
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>Pure state for the connected-control notice; it owns no native surface.</summary>
public sealed class ConnectedNoticeState {
    private string? token;
    private int? surface;
    private bool connected, dismissed, shown;

    public void Observe(string? nextToken, bool isConnected) {
        if (token != nextToken) {
            token = nextToken;
            surface = null;
            dismissed = shown = false;
        }
        // A null token never counts as connected, even when isConnected is true.
        connected = nextToken is not null && isConnected;
    }

    public bool NeedsSurface => connected && !dismissed && surface is null;

    public HostedControlView? ForSurface(int generation, HostedControlView? view) {
        if (!connected || dismissed || view is null || view.Token != token ||
                view.Phase != HostedControlPhase.Connected) return null;
        // The first caller claims the notice. For example, if generation 3 claims it, then
        // generation 4 gets null until the token changes or generation 3 closes before being
        // shown.
        if (surface is null) surface = generation;
        return surface == generation ? view : null;
    }

    public void Dismiss(string dismissedToken, int generation) {
        if (token == dismissedToken && surface == generation) dismissed = true;
    }

    public void Shown(string shownToken, int generation) {
        if (token == shownToken && surface == generation && connected) shown = true;
    }

    public void SurfaceClosed(int generation) {
        // A surface that closes before it is shown or dismissed gives up its claim. A surface that
        // was shown keeps it, so NeedsSurface stays false and the notice does not appear again.
        if (surface == generation && !shown && !dismissed) surface = null;
    }
}
