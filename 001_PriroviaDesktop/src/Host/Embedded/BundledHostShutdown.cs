/*
 * Asks the bundled host to exit by writing a one-line JSON shutdown frame to its stdin, then
 * judges from the exit code and signal whether the exit counts as retirement. Observe tracks the
 * latest child, and its close handler stores the code and signal and wakes the waiters added by
 * Retire. RequestRestart sends the frame once without waiting. Retire sends it if it was not
 * already sent, waits for close or timeout, and shares one operation task across callers. Once
 * Retire has started, Observe throws.
 */
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.Embedded;

/// <summary>Requests and confirms retirement of the bundled desktop host tree.</summary>
public sealed class BundledHostShutdown
{
    public const string ShutdownFrame = "{\"version\":1,\"operation\":\"shutdown\"}\n";

    private readonly Action<string>? record;
    private Current? current;
    private Task<string>? operation;
    /// <summary>
    /// Woken only by the close of the current child, then cleared.
    /// </summary>
    private readonly List<Action> closeWaiters;

    public BundledHostShutdown(Action<string>? record = null)
    {
        this.record = record;
        closeWaiters = new List<Action>();
    }

    public void Observe(IShutdownHostChild child)
    {
        // Once retirement starts, no new child can be observed.
        if (operation is not null) throw new InvalidOperationException("host-shutdown-in-progress");
        var observed = new Current { Child = child };
        current = observed;
        child.OnceClose((code, signal) =>
        {
            observed.Closed = true;
            observed.Code = code;
            observed.Signal = signal;
            // A replaced child still records its exit but wakes no waiters.
            if (current != observed) return;
            var waiters = closeWaiters.ToArray();
            closeWaiters.Clear();
            foreach (var waiter in waiters) waiter();
        });
    }

    public bool RequestRestart()
    {
        var observed = current;
        // One request per child; it refuses during retirement, after close, or when no child is
        // observed.
        if (operation is not null || observed is null || observed.Closed || observed.Requested) return false;
        var input = observed.Child.Stdin;
        if (input is null || !input.CanWrite) return false;
        observed.Requested = true;
        record?.Invoke("restart-requested");
        _ = SendShutdownFrame(input);
        return true;
    }

    public Task<string> Retire(int timeoutMs = 40000)
    {
        // Repeat calls after a confirmed close return retired at once; otherwise every caller
        // shares the same task.
        if (operation is not null && current is not null && Confirmed(current))
            return Task.FromResult("retired");
        if (operation is not null) return operation;
        operation = RetireCurrent(timeoutMs);
        return operation;
    }

    private async Task<string> RetireCurrent(int timeoutMs)
    {
        var observed = current;
        if (observed is null) return "retired";
        if (observed.Closed) return Confirmed(observed) ? "retired" : "unconfirmed";
        var input = observed.Child.Stdin;
        var alreadyRequested = observed.Requested;
        // The timeout must be 1 to 40000 ms. Without an earlier request, an unwritable stdin means
        // the host cannot be asked, so the result is unconfirmed.
        if ((!alreadyRequested && (input is null || !input.CanWrite)) || timeoutMs < 1 || timeoutMs > 40000)
        {
            record?.Invoke("unconfirmed");
            return "unconfirmed";
        }
        record?.Invoke("requested");
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool settled = false;
        Action? timer = null;
        // The first result wins; it also cancels the timer by invoking its handle.
        void Settle(string result)
        {
            if (settled) return;
            settled = true;
            timer?.Invoke();
            done.TrySetResult(result);
        }
        timer = KernelLoop.Timeout(() => Settle("unconfirmed"), timeoutMs);
        closeWaiters.Add(() => Settle(Confirmed(observed) ? "retired" : "unconfirmed"));
        // After RequestRestart, the frame was already sent, so this only waits.
        if (!alreadyRequested)
        {
            // An IOException is ignored and the wait goes on to close or timeout; a disposed
            // stream settles unconfirmed at once.
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(ShutdownFrame);
                await input!.WriteAsync(bytes);
                await input.FlushAsync();
                input.Dispose();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { Settle("unconfirmed"); }
        }
        var result = await done.Task;
        record?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Only a clean, signal-free exit with code 0, 76 to 77 or 79 to 84 is confirmed; 75 or 78 is
    /// not.
    /// </summary>
    private static bool Confirmed(Current value) => value.Closed && value.Signal is null && (
        value.Code is 0 or (>= 76 and <= 77) or (>= 79 and <= 84));

    /// <summary>
    /// Disposes stdin after the frame is written, and swallows write errors.
    /// </summary>
    internal static async Task SendShutdownFrame(Stream input)
    {
        try
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(ShutdownFrame);
            await input.WriteAsync(bytes);
            await input.FlushAsync();
            input.Dispose();
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Per-child record, filled in by that child's close handler.
    /// </summary>
    private sealed class Current
    {
        public required IShutdownHostChild Child;
        public bool Closed;
        public int? Code;
        public string? Signal;
        public bool Requested;
    }
}
