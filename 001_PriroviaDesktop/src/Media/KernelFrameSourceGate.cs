/*
 * Gates which kernel frame identity, a binding tag plus epoch, may be delivered, and records
 * whether a frame for it was delivered. Advance jumps to a later epoch. BeginTransition moves
 * exactly one epoch ahead and must be settled by Commit, after a frame for the target was
 * delivered, or by Reject, which restores the previous identity and delivered state. Retire clears
 * all state so nothing is accepted.
 */
using System.Runtime.CompilerServices;

namespace Prirovia.Desktop.Media;

public sealed class KernelFrameSourceGate
{
    private static Exception Invalid() => new InvalidOperationException("kernel-frame-transition-invalid");
    private KernelFrameIdentity? expected;
    private KernelFrameIdentity? emitted;
    private KernelFrameIdentity? previousEmitted;
    private KernelFrameTransition? transition;

    public KernelFrameSourceGate(KernelFrameIdentity identity) =>
        expected = KernelFrameSource.Identity(identity.BindingTag, identity.Epoch);

    /// <summary>
    /// A null on either side never matches, so after Retire no identity is accepted.
    /// </summary>
    private static bool Equal(KernelFrameIdentity? a, KernelFrameIdentity? b) =>
        a is not null && b is not null && a == b;

    public void Retire() { expected = emitted = previousEmitted = null; transition = null; }
    public void Advance(long epoch)
    {
        if (expected is null || transition is not null || epoch <= expected.Epoch) throw Invalid();
        expected = KernelFrameSource.Identity(expected.BindingTag, epoch);
        emitted = null;
    }

    public KernelFrameTransition BeginTransition(long epoch, bool superseding = false)
    {
        var previous = expected ?? throw Invalid();
        // For example, an expected epoch of 4 allows only 5; a pending transition blocks this
        // unless superseding is set.
        if (transition is not null && !superseding || epoch != previous.Epoch + 1) throw Invalid();
        var target = KernelFrameSource.Identity(previous.BindingTag, epoch);
        var result = new KernelFrameTransition(previous, target);
        previousEmitted = emitted;
        expected = target;
        emitted = null;
        transition = result;
        return result;
    }

    public void Commit(KernelFrameTransition value)
    {
        if (!ReferenceEquals(transition, value) || !Equal(expected, value.Target) || !Equal(emitted, value.Target)) throw Invalid();
        transition = null;
        previousEmitted = null;
    }

    public void Reject(KernelFrameTransition value)
    {
        // Reject is allowed only while nothing has been delivered for the target, whereas Commit
        // requires a delivered frame.
        if (!ReferenceEquals(transition, value) || !Equal(expected, value.Target) || emitted is not null) throw Invalid();
        expected = value.Previous;
        emitted = previousEmitted;
        previousEmitted = null;
        transition = null;
    }

    public bool Accepts(KernelFrameIdentity? identity) => Equal(expected, identity);
    public bool BelongsToSession(KernelFrameIdentity identity) => expected?.BindingTag == identity.BindingTag;
    public bool HasEmitted(KernelFrameIdentity? identity) => Accepts(identity) && Equal(emitted, identity);

    public bool Deliver(KernelFrameIdentity? identity, Action callback)
    {
        if (!Accepts(identity)) return false;
        callback();
        // Rechecked because the callback may have changed the expected identity.
        if (Accepts(identity)) emitted = expected;
        return true;
    }

    public bool WithPresentable(KernelFrameIdentity? identity, Action callback)
    {
        // Unlike Deliver, this refuses while a transition is pending.
        if (transition is not null || !Accepts(identity)) return false;
        callback();
        return true;
    }
}
