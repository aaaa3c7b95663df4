/*
 * Forwards local pointer input to a remote Input callback as a single captured button gesture
 * driven by RemotePointerHold, coalesced hover moves and accumulated wheel steps. Hover and wheel
 * keep only the latest pending value and send it while fewer than 8 (hover) or WheelMotionWindow
 * (wheel) requests are in flight, refilling as each completes. Release cancels the hold and blocks
 * new input until its task finishes, and Dispose also marks the surface finished so it never
 * counts as current again.
 */
using Prirovia.Desktop.Ui;
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Session;

public sealed class KernelPointerSurface {
  public sealed class Options {
    public required Func<bool>                                        IsCurrent { get; init; }
    public          Func<bool>                                        Visible { get; init; } = () => true;
    public required Func<string, Dictionary<string, object>, Task<bool?>> Input { get; init; }
    public required Action                                            OnFocus { get; init; }
    public required Action<Exception>                                  OnFailure { get; init; }
  }

  public event Action<bool>? CaptureChanged;
  public const  int          WheelMotionWindow = 4;

  /// <summary>
  /// Adapter the hold calls back into; an "up" is sent with cleanup allowed so it still goes out
  /// while a release is pending, and capture is dropped whether the send succeeds or fails.
  /// </summary>
  private sealed class Port(KernelPointerSurface owner, string button) : IPointerHoldPort {
    public bool Current() {
      var current = owner.CurrentOwner();
      if (!current) owner.ReleaseCapture();
      return current;
    }

    public async Task Button(string action, RemotePointerPoint point) {
      try { await owner.Send("pointer-button", Body(point, ("button", button), ("action", action)), action == "up"); }
      finally { if (action == "up") owner.ReleaseCapture(); }
    }

    public Task Move(RemotePointerPoint point) => owner.Send("pointer-move", Body(point));

    public void Failed(Exception error) => owner.Failed(error);
  }

  private readonly Options                                              options;
  private readonly RemotePointerHold                                     hold = new(8);
  private          bool                                                 disposed, finished;
  private          Task?                                                releaseTask;
  private          (int pointerId, int button, RemotePointerPoint point)? gesture;
  private          RemotePointerPoint?                                  hover;
  private          int                                                 hoverInFlight;
  private          bool                                                hoverReported;
  private          (RemotePointerPoint point, int delta)?               wheel;
  private          int                                                 wheelInFlight;
  private          bool                                                wheelReported;
  public bool                                                            GestureActive => hold.Active;
  public KernelPointerSurface(Options options) { this.options = options; }

  private bool CurrentOwner() {
    try { return !finished && options.IsCurrent() && !finished; } catch { return false; }
  }

  /// <summary>
  /// Input is accepted only when not disposed, no release is pending, the surface is visible (an
  /// exception counts as hidden) and it is current.
  /// </summary>
  private bool Accepting() {
    bool visible;
    try { visible = options.Visible(); } catch { visible = false; }
    return !disposed && releaseTask is null && visible && CurrentOwner();
  }

  private void Failed(Exception error) {
    if (CurrentOwner()) {
      try { options.OnFailure(error); } catch { }
    }
  }

  private static Dictionary<string, object> Body(RemotePointerPoint point, params (string name, object value)[] extra) {
    var body = new Dictionary<string, object> { ["normalizedX"] = point.NormalizedX, ["normalizedY"] = point.NormalizedY };
    foreach (var (name, value) in extra) body[name]           = value;
    return body;
  }

  /// <summary>
  /// Throws instead of sending once retired; a false reply from Input is a failure, while true or
  /// null pass.
  /// </summary>
  private async Task Send(string kind, Dictionary<string, object> body, bool cleanup = false) {
    if (!cleanup && (disposed || releaseTask is not null) || !CurrentOwner())
      throw new InvalidOperationException("kernel-pointer-retired");
    if (await options.Input(kind, body) == false) throw new InvalidOperationException("kernel-pointer-not-applied");
  }

  private static bool MotionBackpressure(Exception error) => error.Message == "kernel-command-backpressure";

  private void FlushHover() {
    // Sends one pending point per iteration and stops at 8 in flight, when not accepting, or
    // during a gesture, leaving the point pending.
    while (hover is { } point) {
      if (hoverInFlight >= 8 || !Accepting() || hold.Active) break;
      hover         =  null;
      hoverInFlight += 1;
      _             =  ReportHoverAsync(Send("pointer-move", Body(point)));
    }
    // Drops a leftover point that cannot be sent now, so a stale hover is not replayed later.
    if (!Accepting() || hold.Active) hover = null;
  }

  /// <summary>
  /// Backpressure errors are silent; any other error is reported once until a send succeeds again,
  /// and every completion frees a slot and tries to flush.
  /// </summary>
  private async Task ReportHoverAsync(Task task) {
    try {
      await task;
      hoverReported = false;
    } catch (Exception error) {
      hover = null;
      if (!MotionBackpressure(error) && !hoverReported) {
        hoverReported = true;
        Failed(error);
      }
    } finally {
      hoverInFlight -= 1;
      FlushHover();
    }
  }

  private void FlushWheel() {
    while (wheel is var (point, delta)) {
      if (wheelInFlight >= WheelMotionWindow || !Accepting()) break;
      wheel         =  null;
      wheelInFlight += 1;
      _             =  ReportWheelAsync(Send("wheel", Body(point, ("delta", delta))));
    }
    if (!Accepting()) wheel = null;
  }

  private async Task ReportWheelAsync(Task task) {
    try {
      await task;
      wheelReported = false;
    } catch (Exception error) {
      wheel = null;
      if (!MotionBackpressure(error) && !wheelReported) {
        wheelReported = true;
        Failed(error);
      }
    } finally {
      wheelInFlight -= 1;
      FlushWheel();
    }
  }

  /// <summary>
  /// Raises CaptureChanged(false) only if a gesture was actually held, so repeated calls notify
  /// once.
  /// </summary>
  private void ReleaseCapture() {
    var captured = gesture;
    gesture = null;
    if (captured != null) {
      try { CaptureChanged?.Invoke(false); } catch { }
    }
  }

  private void UpdateGesturePoint(RemotePointerPoint point) {
    if (gesture is not var (_, _, current) || current == point) return;
    gesture = gesture.Value with { point = point };
    hold.Move(point);
  }

  /// <summary>
  /// While a release is pending, later calls return the same task. Finish clears releaseTask only
  /// if it still refers to this release, and a cancel that already completed never sets it.
  /// </summary>
  public Task Release() {
    hover = null;
    wheel = null;
    if (releaseTask is not null) return releaseTask;
    var cancel = hold.Cancel();
    Task? task = null;
    async Task Finish(Task inner) {
      try { await inner; } finally { if (ReferenceEquals(releaseTask, task)) releaseTask = null; }
    }
    task        = Finish(cancel);
    releaseTask = task.IsCompleted ? null : task;
    ReleaseCapture();
    return task;
  }

  public void Down(int pointerId, int button, bool touch, RemotePointerPoint? at) {
    // Touch input, buttons outside 0 to 2, a running gesture or a missing point are ignored.
    if ((touch || button is < 0 or > 2) || !Accepting() || hold.Active || at is not { } point) return;
    try { options.OnFocus(); } catch (Exception error) {
      Failed(error);
      return;
    }
    // OnFocus may change state, so acceptance is checked again before starting the gesture.
    if (!Accepting()) return;
    hover   = null;
    wheel   = null;
    var name = button switch { 1 => "middle", 2 => "right", _ => "left" };
    if (!hold.Begin(new Port(this, name), point)) return;
    gesture = (pointerId, button, point);
    try { CaptureChanged?.Invoke(true); } catch { _ = Release(); }
  }

  public void Move(int pointerId, bool touch, RemotePointerPoint? clamped, RemotePointerPoint? inside) {
    // Touch and unaccepted moves are dropped, but they release a held gesture once the surface is
    // no longer current.
    if (!Accepting() || touch) {
      if (hold.Active && !CurrentOwner()) _ = Release();
      return;
    }
    if (hold.Active) {
      // During a gesture only the capturing pointer's clamped point counts, and hover is
      // suspended.
      if (gesture is not var (activePointer, _, _) || pointerId != activePointer) return;
      if (clamped is { } point) UpdateGesturePoint(point);
      return;
    }
    if (inside is { } current) {
      hover = current;
      FlushHover();
    }
  }

  public void Up(int pointerId, int button, RemotePointerPoint? clamped) {
    // Only the up for the same pointer and button ends the gesture; if ownership was lost
    // meanwhile, the hold is cancelled rather than ended.
    if (gesture is not var (activePointer, activeButton, _) || pointerId != activePointer || button != activeButton) return;
    hover = null;
    if (CurrentOwner()) {
      if (clamped is { } point) UpdateGesturePoint(point);
      hold.End();
    } else {
      hold.Cancel();
    }
    ReleaseCapture();
  }

  public void CancelPointer(int pointerId) { if (gesture?.pointerId == pointerId) _ = Release(); }

  public void Wheel(double deltaY, RemotePointerPoint? inside) {
    if (!Accepting() || !double.IsFinite(deltaY) || deltaY == 0 || inside is not { } point) return;
    // Each event adds or subtracts 120 from the pending delta regardless of magnitude, clamped to
    // ±1200: a pending 120 followed by a positive deltaY sums to 0 and clears the pending wheel.
    var current = Math.Max(
      -1200,
      Math.Min(1200, (wheel?.delta ?? 0) + (deltaY < 0 ? 120 : -120))
    );
    wheel = current != 0 ? (point, current) : null;
    FlushWheel();
  }

  public void Blur() { _ = Release(); }
  public Task Dispose() {
    if (disposed) return releaseTask ?? Task.CompletedTask;
    disposed = true;
    // finished is set only after the release completes, so CurrentOwner returns false from then
    // on.
    async Task Finish(Task task) {
      try { await task; } finally { finished = true; }
    }
    return Finish(Release());
  }
}
