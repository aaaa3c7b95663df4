/*
 * Caches one verified native-media executable and gives concurrent callers one shared verification
 * task. ResolveAsync returns the cached result while the executable's current identity still
 * matches the stored one. Otherwise it drops the cache entry and joins or starts a verification
 * run. A run stores its result and clears the pending task when it ends, so a failed run is not
 * kept and the next call retries. The shared fields are only touched under the sync lock.
 */
using System;
using System.Threading.Tasks;

namespace Prirovia.Desktop.Media;

/// <summary>
/// Memoizes the digest verification per native-media package. A cached
/// verification is re-checked against the executable's current identity
/// before it is trusted. Concurrent callers share one verification instead
/// of hashing the same file repeatedly.
/// </summary>
public sealed class NativeMediaExecutableCache
{
    private readonly Func<Task<NativeMediaExecutable>> _verify;
    private readonly Func<string, Task<string>> _identityOf;
    private readonly object sync = new();
    private NativeMediaExecutable? verified;
    private Task<NativeMediaExecutable>? pending;

    public NativeMediaExecutableCache(
        Func<Task<NativeMediaExecutable>> verify,
        Func<string, Task<string>>? identityOf = null)
    {
        _verify = verify;
        _identityOf = identityOf ?? NativeMediaPackage.CurrentIdentityAsync;
    }

    public async Task<NativeMediaExecutable> ResolveAsync()
    {
        VerificationRun run = new() { Owner = this };
        Task<NativeMediaExecutable> shared;
        NativeMediaExecutable? cached;
        lock (sync)
        {
            cached = verified;
        }
        if (cached is not null)
        {
            string? current;
            try
            {
                current = await _identityOf(cached.Executable);
            }
            catch
            {
                // A failed identity lookup compares as null, so it counts as a changed identity
                // unless the stored identity is also null.
                current = null;
            }
            if (current == cached.Identity) return cached;
            lock (sync)
            {
                // Clears the entry only if no other caller has replaced it in the meantime.
                if (ReferenceEquals(verified, cached)) verified = null;
            }
        }
        lock (sync)
        {
            // Only a caller that finds no pending run starts verification; later callers await the
            // same task.
            if (pending is null)
            {
                run.Created = run.VerifyAsync();
                pending = run.Created;
            }
            shared = pending;
        }

        return await shared;
    }

    private sealed class VerificationRun
    {
        public NativeMediaExecutableCache Owner = null!;
        public Task<NativeMediaExecutable>? Created;

        internal async Task<NativeMediaExecutable> VerifyAsync()
        {
            // Yielding first lets VerifyAsync return its task before the body runs, so Created and
            // pending are set before the reference checks below.
            await Task.Yield();
            try
            {
                NativeMediaExecutable result = await Owner._verify();
                lock (Owner.sync)
                {
                    // Only the run still registered as pending may store its result.
                    if (ReferenceEquals(Owner.pending, Created))
                        Owner.verified = result;
                }
                return result;
            }
            finally
            {
                lock (Owner.sync)
                {
                    if (ReferenceEquals(Owner.pending, Created)) Owner.pending = null;
                }
            }
        }
    }
}

/// <summary>
/// Remaining native-media lease and its expiry.
/// </summary>
public sealed record NativeMediaAuthority(double RemainingLeaseMs, string? ExpiresAt);
