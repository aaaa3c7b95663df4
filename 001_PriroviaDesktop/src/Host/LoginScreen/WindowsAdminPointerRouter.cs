using System.Text.Json.Nodes;
using Prirovia.Desktop.Protocol;

namespace Prirovia.Desktop.Host.LoginScreen;

/// <summary>Host-owned, ordered admin-pointer sessions. Acquiring a session for a new owner revokes the previous one first.</summary>
public sealed class WindowsAdminPointerRouter
{
    /// <summary>
    /// Returns null when no extension is installed, and Acquire then reports "unavailable" rather
    /// than failing.
    /// </summary>
    private readonly Func<AdminPointerAddonPort?> load;
    private readonly Func<double> now;
    private readonly Func<IReadOnlyList<string>, byte[]> encode;
    private Entry? current;

    public WindowsAdminPointerRouter(Func<AdminPointerAddonPort?> load, Func<double>? now = null,
        Func<IReadOnlyList<string>, byte[]>? encode = null)
    {
        this.load = load;
        // Defaults to the monotonic media clock, so the 250 ms queue deadline in Submit is
        // measured in milliseconds and is unaffected by wall-clock changes.
        this.now = now ?? (() => Media.MonoClock.NowMs);
        this.encode = encode ?? PrivilegedInputEncoding.EncodeAdminPointer;
    }

    /// <summary>
    /// With an owner, only that owner's session is revoked, so a late cleanup from a replaced owner
    /// cannot tear down the new owner's session.
    /// </summary>
    public void Revoke(string? owner = null)
    {
        Entry? previous = current;
        if (previous is null || (owner is not null && previous.Owner != owner)) return;
        // Marks the entry before clearing it, so queued Probe and Work steps that still hold this
        // entry fail their Cancelled check instead of sending input.
        previous.Cancelled = true;
        current = null;
        AdminPointerAddonPort port = previous.Addon;
        // A session that is still opening is closed once it completes; a session that failed to
        // open has nothing to close.
        if (previous.Session.IsCompletedSuccessfully)
        {
            try { port.CloseAdminPointerSession?.Invoke(previous.Session.Result); } catch { }
        }
        else _ = previous.Session.ContinueWith(task =>
        {
            if (task.Status == TaskStatus.RanToCompletion)
                try { port.CloseAdminPointerSession?.Invoke(task.Result); } catch { }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Returns the current entry when the owner is unchanged. Otherwise it revokes the previous
    /// owner first, so there is at most one open session.
    /// </summary>
    private Entry? Acquire(string owner, Func<bool> allowed)
    {
        if (!allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
        AdminPointerAddonPort? loaded = load();
        Func<Task<object>>? open = loaded?.OpenAdminPointerSessionAsync;
        Func<object, byte[], Task<string>>? send = loaded?.SendAdminPointerAsync;
        Action<object>? close = loaded?.CloseAdminPointerSession;
        // If all three members are absent, the extension is treated as not present and the result
        // is null. If only some are present, the extension port is malformed and an exception is
        // thrown.
        if (open is null && send is null && close is null) return null;
        if (open is null || send is null || close is null) throw new InvalidOperationException("admin-pointer-interface-invalid");
        AdminPointerAddonPort port = loaded!;
        if (current?.Owner != owner)
        {
            Revoke();
            Task<object> session = port.OpenAdminPointerSessionAsync!();
            current = new Entry { Owner = owner, Session = session, Addon = port };
            // Observes the open task so that a failed open never surfaces as an unobserved task
            // exception.
            _ = session.ContinueWith(static _ => { }, TaskScheduler.Default);
        }
        return current;
    }

    public async Task<bool> Prepare(string owner, Func<bool> allowed)
    {
        Entry? entry = Acquire(owner, allowed);
        if (entry is null) return false;
        // Concurrent Prepare calls for the same entry share one in-flight preparation instead of
        // probing twice.
        Task<Entry> preparing = entry.Preparing ?? (entry.Preparing = PrepareEntry(entry, allowed, mayReopen: true));
        try
        {
            Entry prepared = await preparing;
            if (prepared.Cancelled || current != prepared || !allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
            return true;
        }
        catch { if (current == entry) Revoke(owner); throw; }
        finally { if (entry.Preparing == preparing) entry.Preparing = null; }
    }

    private async Task<Entry> PrepareEntry(Entry entry, Func<bool> allowed, bool mayReopen)
    {
        // Probes are chained on Tail behind earlier submissions, so a probe never interleaves with
        // queued input.
        Task previous = entry.Tail;
        Task<bool> ready = Probe();
        entry.Tail = Swallow(ready);
        if (await ready) return entry;
        if (entry.Cancelled || current != entry || !allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
        // When a probe fails, the session is reopened once, and mayReopen=false stops the retry
        // from repeating. Example: the first probe is false, the reopened session's probe is
        // false, and the result is "admin-pointer-unavailable".
        Revoke(entry.Owner);
        if (!mayReopen) throw new InvalidOperationException("admin-pointer-unavailable");
        Entry? replacement = Acquire(entry.Owner, allowed);
        if (replacement is null) throw new InvalidOperationException("admin-pointer-unavailable");
        try { return await PrepareEntry(replacement, allowed, false); }
        catch { if (current == replacement) Revoke(entry.Owner); throw; }

        async Task<bool> Probe()
        {
            try { await previous; } catch { }
            object session = await entry.Session;
            // Authority is rechecked after each await, because the owner may have been revoked
            // while waiting.
            if (entry.Cancelled || current != entry || !allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
            Func<object, Task<bool>>? probe = entry.Addon.ProbeAdminPointerSessionAsync;
            // An extension without a probe is treated as always ready.
            bool result = probe is not null ? await probe(session) : true;
            if (entry.Cancelled || current != entry || !allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
            return result;
        }
    }

    public async Task<JsonNode?> Submit(string owner, IReadOnlyList<string> command, Func<bool> allowed)
    {
        // Timestamped before encoding and acquisition, so the 250 ms budget covers all time spent
        // queued.
        double queuedAt = now();
        byte[]? operation = encode(command);
        if (operation is null) return null;
        Entry? entry;
        // The encoded operation may hold typed text, so it is zeroed on every exit path.
        try { entry = Acquire(owner, allowed); } catch { operation.AsSpan().Clear(); throw; }
        if (entry is null) { operation.AsSpan().Clear(); return null; }
        bool expiredBeforeDispatch = false;
        Task previous = entry.Tail;
        Task<JsonNode?> work = Work();
        entry.Tail = Swallow(work);
        try { return await work; }
        catch { if (!expiredBeforeDispatch && current == entry) Revoke(owner); throw; }
        finally { operation.AsSpan().Clear(); }

        async Task<JsonNode?> Work()
        {
            try { await previous; } catch { }
            object session = await entry.Session;
            if (entry.Cancelled || current != entry || !allowed()) throw new InvalidOperationException("admin-pointer-authority-expired");
            // Example: if it was queued at 1000 ms and the turn arrives at 1251 ms, it is
            // discarded undelivered instead of being sent late.
            if (now() - queuedAt > 250) { expiredBeforeDispatch = true; throw new WindowsInputExpiredBeforeDispatch(); }
            JsonObject? result = JsJson.Parse(await entry.Addon.SendAdminPointerAsync!(session, operation)) as JsonObject;
            if (result is null || JsJson.Str(result["type"]) != "input.result") throw new InvalidOperationException("admin-pointer-result-invalid");
            return result;
        }
    }

    /// <summary>
    /// Tail continuations must not fault, otherwise one failed step would poison every later step
    /// in the chain.
    /// </summary>
    private static async Task Swallow(Task task) { try { await task; } catch { } }
    private static async Task Swallow<T>(Task<T> task) { try { await task; } catch { } }

    private sealed class Entry
    {
        public required string Owner;
        public bool Cancelled;
        public required Task<object> Session;
        public required AdminPointerAddonPort Addon;
        public Task<Entry>? Preparing;
        /// <summary>
        /// Tail is the last queued step; each new step awaits it and then replaces it, which gives
        /// FIFO order per entry.
        /// </summary>
        public Task Tail = Task.CompletedTask;
    }
}
