/*
 * Keeps at most one kernel picture session per window. Start builds a session through the injected
 * factory, hands it a close callback bound to that session, and publishes it as Current. OnClosed
 * drops closes from sessions that are no longer Current. A "desktop-changed" close of the primary
 * screen may be turned into a deferred restart when the recovery helper grants a ticket. Other
 * closes are reported through Failed, except "cancelled". Abandon and CloseWindow close with
 * "cancelled", so neither raises Failed, and CloseWindow also blocks every later Start.
 */
using Prirovia.Desktop.Media;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Kernel;

/// <summary>Native window-lifetime boundary around kernel picture sessions.</summary>
public sealed class KernelSessionWindowRuntime<TFrame> where TFrame : class, IKernelPicture {
  private readonly Func<KernelSessionWindowRuntime<TFrame>, Action<string, string>, KernelPictureSession<TFrame>> create;
  private readonly Func<double> now;
  private bool windowClosed;
  private readonly KernelDesktopRecovery recovery = new();

  public KernelSessionWindowRuntime(Func<KernelSessionWindowRuntime<TFrame>, Action<string, string>, KernelPictureSession<TFrame>> create, Func<double>? now = null) {
    this.create = create; this.now = now ?? (() => MonoClock.NowMs);
  }
  public KernelPictureSession<TFrame>? Current { get; private set; }
  public event Action<string, string>? Failed;
  public event Action<KernelPictureSession<TFrame>>? Started;
  public int Attempts { get; private set; }
  public Task Start() {
    if (windowClosed || Current is not null) throw new InvalidOperationException("kernel-session-busy");
    KernelPictureSession<TFrame>? session = null;
    // The callback captures the local, so OnClosed can compare the closing session with Current
    // and ignore one that has already been replaced.
    session = create(this, (reason, failure) => OnClosed(session!, reason, failure));
    Current = session;
    Attempts++;
    try { Started?.Invoke(session); } catch { }
    // The returned task completes without faulting even when the session's own Start fails.
    return AwaitIgnoringErrors(session.Start());
  }
  private void OnClosed(KernelPictureSession<TFrame> session, string reason, string failure) {
    if (!ReferenceEquals(Current, session)) return;
    var primaryScreen = session.Source.SourceId == "screen:primary";
    Current = null;
    if (reason == "desktop-changed" && primaryScreen && !windowClosed) {
      var ticket = recovery.Claim(now());
      if (ticket is not null) {
        // On the deferred turn it checks again that the ticket is still current, the window is
        // open and no other session has started.
        KernelLoop.Defer(() => { if (!recovery.Current(ticket) || windowClosed || Current is not null) return; Start(); });
        return;
      }
    }
    if (reason != "cancelled") { try { Failed?.Invoke(reason, failure); } catch { } }
  }
  public void Abandon() {
    recovery.Cancel();
    var session = Current; if (session is null) return;
    session.Close("cancelled");
    if (ReferenceEquals(Current, session)) Current = null;
  }
  public void CloseWindow() { windowClosed = true; recovery.Cancel(); Current?.Close("cancelled"); }
  internal static async Task AwaitIgnoringErrors(Task task) { try { await task; } catch { } }
}
