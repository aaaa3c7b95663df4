/*
 * Runs one-shot delayed callbacks, posting each to the synchronization context captured at
 * construction, or running it on the timer thread when none existed.
 */
namespace Prirovia.Desktop.Reminders {
  public sealed class ReminderTimers : IReminderTimers {
    readonly System.Threading.SynchronizationContext? context = System.Threading.SynchronizationContext.Current;

    sealed class Handle : System.IDisposable {
      System.Action? onDispose;
      public Handle (System.Action dispose) => onDispose = dispose;
      public void Dispose () => onDispose?.Invoke();
    }

    public System.IDisposable After (double milliseconds, System.Action action) {
      var fired = 0;
      System.Threading.Timer? timer = null;
      // The delay is rounded up and clamped at zero, so 2.3 ms waits 3 ms; a period of -1 disables
      // repeats.
      timer = new System.Threading.Timer (_ => {
        // Disposing the handle and firing the timer race on this flag, so the action runs at most
        // once.
        if (System.Threading.Interlocked.Exchange (ref fired, 1) != 0) return;
        timer?.Dispose ();
        if (context == null) action ();
        else context.Post (_ => action (), null);
      }, null, (long)System.Math.Max (0d, System.Math.Ceiling (milliseconds)), -1);
      return new Handle (() => {
        System.Threading.Interlocked.Exchange (ref fired, 1);
        timer!.Dispose ();
      });
    }
  }
}
